/*
 * Holds a download estimate parsed from a JSON reply: the "value" object's totalSize and
 * totalTilesToExport. Both stay 0 when that object is absent or when parsing throws before they
 * are read.
 */
using System;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.esri
{ 
  public class DownloadTilesEstimate : IDownloadTilesEstimate
  {

    public DownloadTilesEstimate(string json)
    {
      try
      {
        TotalSize = 0;
        TotalTilesToDownload = 0;

        var jObj = Newtonsoft.Json.Linq.JObject.Parse(json);

        var prop = jObj["value"];

        if (prop != null)
        {
          TotalSize = Convert.ToInt64(prop["totalSize"].ToString());
          TotalTilesToDownload = Convert.ToInt32(prop["totalTilesToExport"]);
        }
      }
      catch (Exception e)
      {
        var m = e.Message;
      }
    }

    public DownloadTilesEstimate()
    {
      TotalTilesToDownload = 0;
      TotalSize = 0;
    }
    
    public long TotalSize { get; }

    public int TotalTilesToDownload { get; }

    /// <summary>
    /// Allows one second per tile plus ten, so 50 tiles give a 60-second estimate.
    /// </summary>
    public TimeSpan DownloadTime => TimeSpan.FromSeconds(TotalTilesToDownload + 10);
  }
}
