using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Support.V4.Provider;
using com.ixberel.portable.storage.native;
using Newtonsoft.Json;

namespace com.ixberel.portable.application.framework
{
    /// <summary>
    /// One mounted drive; paths are relative to its root, with "/" between folders. A drive reached
    /// through the Storage Access Framework reads and writes the documents of the tree granted at
    /// StorageAccessFrameworkPermissionRoot; any other drive is read and written directly. All of its
    /// state is saved and loaded with Json.NET, so a reloaded drive keeps its name, type and grant.
    /// </summary>
    public class DroidNativeDrive : IDroidNativeDrive
    {
        private const string MIME_TYPE = "application/octet-stream";

        [JsonConstructor]
        private DroidNativeDrive()
        {
        }

        /// <summary>
        /// Size and format are read once, here; a drive that cannot be read keeps them empty.
        /// </summary>
        public DroidNativeDrive(DriveInfo drive)
        {
            Name = drive.Name;
            DriveRoot = drive.RootDirectory.FullName;
            DriveType = ToEnumDriveType(drive.DriveType);
            Permissions = Permissions.Read | Permissions.Write;
            try
            {
                Ready = drive.IsReady;
                VolumeLabel = drive.VolumeLabel;
                Format = drive.DriveFormat;
                Size = drive.TotalSize;
                FreeSpace = drive.AvailableFreeSpace;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Ready = false;
            }
        }

        [JsonProperty]
        public string DriveRoot { get; private set; }

        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public string VolumeLabel { get; private set; }

        [JsonProperty]
        public string Format { get; private set; }

        [JsonProperty]
        public long Size { get; private set; }

        [JsonProperty]
        public long FreeSpace { get; private set; }

        [JsonProperty]
        public EnumDriveType DriveType { get; private set; }

        public bool Ready { get; set; }

        public bool Connected { get; set; }

        public Permissions Permissions { get; set; }

        public DroidDriveType DroidDriveType { get; set; }

        public bool AccessWithStorageAccessFramework { get; set; }

        public string StorageAccessFrameworkPermissionRoot { get; set; }

        public void CreateDirectory(string path)
        {
            if (!AccessWithStorageAccessFramework)
            {
                Directory.CreateDirectory(GetSystemPath(path));
                return;
            }
            var document = GetTreeRoot();
            foreach (var name in Split(path))
            {
                document = document.FindFile(name) ?? document.CreateDirectory(name);
            }
        }

        public Stream CreateFile(string path)
        {
            return OpenFile(path, EnumFileMode.CREATE);
        }

        public void DeleteDirectory(string path)
        {
            if (AccessWithStorageAccessFramework)
            {
                FindDocument(path)?.Delete();
            }
            else if (Directory.Exists(GetSystemPath(path)))
            {
                Directory.Delete(GetSystemPath(path), true);
            }
        }

        public void DeleteFile(string path)
        {
            if (AccessWithStorageAccessFramework)
            {
                FindDocument(path)?.Delete();
            }
            else
            {
                File.Delete(GetSystemPath(path));
            }
        }

        public bool FileExists(string path)
        {
            return AccessWithStorageAccessFramework ? FindDocument(path)?.IsFile == true : File.Exists(GetSystemPath(path));
        }

        public bool DirectoryExists(string path)
        {
            return AccessWithStorageAccessFramework ? FindDocument(path)?.IsDirectory == true : Directory.Exists(GetSystemPath(path));
        }

        /// <summary>
        /// Through the Storage Access Framework, OPEN gives a stream to read; the other modes give a
        /// stream to write, appending for APPEND and truncating for CREATE, CREATENEW and TRUNCATE.
        /// </summary>
        public Stream OpenFile(string path, EnumFileMode fileMode)
        {
            if (!AccessWithStorageAccessFramework)
            {
                // Not locked, as on Android: a file being read may be rewritten meanwhile.
                var mode = ToFileMode(fileMode);
                return File.Open(GetSystemPath(path), mode, mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            }
            var document = FindDocument(path);
            if (document == null && (fileMode == EnumFileMode.OPEN || fileMode == EnumFileMode.TRUNCATE))
            {
                throw new FileNotFoundException("No such file: " + path);
            }
            if (document != null && fileMode == EnumFileMode.CREATENEW)
            {
                throw new IOException("File exists: " + path);
            }
            var resolver = Android.App.Application.Context.ContentResolver;
            if (fileMode == EnumFileMode.OPEN)
            {
                return resolver.OpenInputStream(document.Uri);
            }
            if (document == null)
            {
                var folder = FindDocument(Path.GetDirectoryName(path)) ?? throw new DirectoryNotFoundException("No such folder: " + path);
                document = folder.CreateFile(MIME_TYPE, Path.GetFileName(path));
            }
            return resolver.OpenOutputStream(document.Uri, fileMode == EnumFileMode.APPEND ? "wa" : fileMode == EnumFileMode.OPEN_OR_CREATE ? "rw" : "rwt");
        }

        public DateTimeOffset GetLastWriteTime(string path)
        {
            return AccessWithStorageAccessFramework
                ? DateTimeOffset.FromUnixTimeMilliseconds(FindDocument(path).LastModified())
                : File.GetLastWriteTime(GetSystemPath(path));
        }

        public IEnumerable<string> EnumerateDirectories(string path)
        {
            return AccessWithStorageAccessFramework
                ? FindDocument(path).ListFiles().Where(document => document.IsDirectory).Select(document => Combine(path, document.Name)).ToList()
                : Directory.EnumerateDirectories(GetSystemPath(path)).Select(folder => Combine(path, Path.GetFileName(folder)));
        }

        public IEnumerable<string> EnumerateFiles(string path)
        {
            return AccessWithStorageAccessFramework
                ? FindDocument(path).ListFiles().Where(document => document.IsFile).Select(document => Combine(path, document.Name)).ToList()
                : Directory.EnumerateFiles(GetSystemPath(path)).Select(file => Combine(path, Path.GetFileName(file)));
        }

        /// <summary>
        /// A document has no creation time, so through the Storage Access Framework both times are
        /// the last write.
        /// </summary>
        public IEnumerable<IFileInfo> EnumerateFileInfos(IEnumerable<string> files)
        {
            foreach (var file in files)
            {
                if (AccessWithStorageAccessFramework)
                {
                    var document = FindDocument(file);
                    var modified = DateTimeOffset.FromUnixTimeMilliseconds(document.LastModified()).LocalDateTime;
                    yield return new NativeFileInfo(file, document.Length(), modified, modified);
                }
                else
                {
                    var info = new FileInfo(GetSystemPath(file));
                    yield return new NativeFileInfo(file, info.Length, info.CreationTime, info.LastWriteTime);
                }
            }
        }

        public string GetSystemPath(string path)
        {
            return Path.Combine(DriveRoot, PathInDrive(path));
        }

        /// <summary>
        /// A path may also begin with the drive's own root, as the flight history search gives it
        /// (BoomFileSystem); that root is the drive's top folder.
        /// </summary>
        private string PathInDrive(string path)
        {
            var root = DriveRoot.TrimEnd('/') + "/";
            return (path.StartsWith(root) ? path.Substring(root.Length) : path).TrimStart('/');
        }

        public byte[] ReadAllBytes(string path)
        {
            using (var stream = OpenFile(path, EnumFileMode.OPEN))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private DocumentFile GetTreeRoot()
        {
            return DocumentFile.FromTreeUri(Android.App.Application.Context, Android.Net.Uri.Parse(StorageAccessFrameworkPermissionRoot));
        }

        /// <summary>
        /// The document at path in the granted tree, or null when there is none.
        /// </summary>
        private DocumentFile FindDocument(string path)
        {
            var document = GetTreeRoot();
            foreach (var name in Split(path))
            {
                document = document?.FindFile(name);
            }
            return document;
        }

        private string[] Split(string path)
        {
            return PathInDrive(path).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// An enumerated path begins with "/", so a caller that joins it to its folder with
        /// Path.Combine gets it unchanged; a folder given from the drive's root keeps that root.
        /// </summary>
        private static string Combine(string folder, string name)
        {
            return ("/" + folder.TrimStart('/')).TrimEnd('/') + "/" + name;
        }

        private static FileMode ToFileMode(EnumFileMode fileMode)
        {
            switch (fileMode)
            {
                case EnumFileMode.APPEND: return FileMode.Append;
                case EnumFileMode.CREATE: return FileMode.Create;
                case EnumFileMode.CREATENEW: return FileMode.CreateNew;
                case EnumFileMode.OPEN: return FileMode.Open;
                case EnumFileMode.OPEN_OR_CREATE: return FileMode.OpenOrCreate;
                default: return FileMode.Truncate;
            }
        }

        private static EnumDriveType ToEnumDriveType(System.IO.DriveType driveType)
        {
            switch (driveType)
            {
                case System.IO.DriveType.CDRom: return EnumDriveType.CD_ROM;
                case System.IO.DriveType.Fixed: return EnumDriveType.FIXED;
                case System.IO.DriveType.Network: return EnumDriveType.NETWORK;
                case System.IO.DriveType.Ram: return EnumDriveType.RAM;
                case System.IO.DriveType.Removable: return EnumDriveType.REMOVABLE;
                default: return EnumDriveType.UNKNOWN;
            }
        }
    }
}
