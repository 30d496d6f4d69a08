/*
 * Immutable IFileInfo value object whose constructors set every property once, with timestamps
 * optional.
 */
using System;

// ReSharper disable once CheckNamespace
namespace com.ixberel.portable.storage.native
{
    public class NativeFileInfo : IFileInfo
    {
        public NativeFileInfo(string path, long length, DateTime created, DateTime lastModified)
        {
            Path = path;
            Length = length;
            LastModified = lastModified;
            Created = created;
        }

        /// <summary>
        /// For callers that know only the size, both timestamps are set to DateTime.MinValue;
        /// consumers should treat that value as "unknown", not as a real date.
        /// </summary>
        public NativeFileInfo(string path, long length)
        {
            Path = path;
            Length = length;
            LastModified = DateTime.MinValue;
            Created = DateTime.MinValue;
        }

        public string Path { get; }

        public DateTime Created { get; }

        public DateTime LastModified { get; }

        public long Length { get; }
    }
}
