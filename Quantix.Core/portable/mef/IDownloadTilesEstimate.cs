/*
 * Exposes the size, tile count and time of a planned tile download.
 */
using System;

namespace com.ixberel.portable.mef
{
    public interface IDownloadTilesEstimate
    {
        long TotalSize { get; }
        int TotalTilesToDownload { get; }
        TimeSpan DownloadTime { get; }
    }
}
