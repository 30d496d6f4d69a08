/*
 * Value type for one directory-listing entry; AbsolutePath joins BaseUri and Name with a slash, so
 * a BaseUri ending in a slash yields a double slash.
 */
using System;
using System.Collections.Generic;

namespace com.ixberel.portable.ftp
{
    public struct DirectoryItem
    {
        public string AbsolutePath { get { return BaseUri + "/" + Name; } }
        public string BaseUri;
        public DateTime Date;
        public long Size;
        public bool IsDirectory;
        public bool IsSymLink;
        public String Name;
        public IReadOnlyList<DirectoryItem> Items;
    }
}
