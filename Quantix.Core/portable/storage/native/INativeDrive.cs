/*
 * Abstracts one mounted drive or volume: it reports identity, format, readiness and capacity, and
 * it performs file and directory operations addressed by path strings. Implementations decide how
 * a path maps onto the underlying storage, and GetSystemPath exposes that mapping. File data flows
 * out either as a Stream from CreateFile and OpenFile or as a whole byte array from ReadAllBytes.
 */
using System;
using System.Collections.Generic;
using System.IO;  

namespace com.ixberel.portable.storage.native
{
    public interface INativeDrive
    {
        string DriveRoot  { get; }
        string Name { get; }
        string VolumeLabel { get; }
        string Format { get; }
        bool Ready { get; }
        long Size { get; }
        long FreeSpace { get; }
        EnumDriveType DriveType { get; }

        void CreateDirectory(string path);
        Stream CreateFile(string path);
        void DeleteDirectory(string path);
        void DeleteFile(string path);
        bool FileExists(string path);
        bool DirectoryExists(string path);
        /// <summary>
        /// fileMode selects among the EnumFileMode cases, such as append, truncate or
        /// open-or-create, and that choice governs how an existing or missing file is handled.
        /// </summary>
        Stream OpenFile(string path, EnumFileMode fileMode);
	    DateTimeOffset GetLastWriteTime(string path);
        IEnumerable<string> EnumerateDirectories(string path);
		IEnumerable<string> EnumerateFiles(string path);
	    /// <summary>
	    /// Takes paths already produced, for example by EnumerateFiles, and yields one metadata
	    /// record for each path.
	    /// </summary>
	    IEnumerable<IFileInfo> EnumerateFileInfos(IEnumerable<string> files);
	    string GetSystemPath(string path);
		byte[] ReadAllBytes(string path);		
        Permissions Permissions { get; set; }
    }
}
