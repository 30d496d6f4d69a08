/*
 * Read-only metadata for a single file: path, timestamps and size in bytes.
 */
using System;

namespace com.ixberel.portable.storage.native
{
    public interface IFileInfo
    {
        string Path { get; }
        DateTime Created { get; }
        DateTime LastModified { get; }
        long Length { get; }
    }
}
