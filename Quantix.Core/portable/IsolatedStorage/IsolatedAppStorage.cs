/*
 * Maps app-relative paths onto the local application data folder and forwards each file and
 * directory operation to System.IO. Every method first removes one leading "/" before
 * Path.Combine, since a rooted second argument would make Path.Combine discard the base folder.
 * The base folder lives in a static field that each constructor call sets, so all instances share
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Composition;
using System.IO;

namespace com.ixberel.portable.IsolatedStorage
{
	public class IsolatedAppStorage : IIsolatedAppStorage, IDisposable
	{
		private const string TAG = "IsolatedAppStorage";

		/// <summary>
		/// Static, so every instance reads the value most recently assigned by any constructor.
		/// </summary>
		private static string baseFolder;


		public IsolatedAppStorage()
		{
			baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		}

        public void Dispose()
        {
        }

        public void CreateDirectory(string path)
		{
			Directory.CreateDirectory(Path.Combine(baseFolder, StripLeadingSlash(path)));
		}

        public Stream CreateFile(string path)
        {
			return File.Create(Path.Combine(baseFolder, StripLeadingSlash(path)));
        }

        public void DeleteDirectory(string path)
        {
			Directory.Delete(Path.Combine(baseFolder, StripLeadingSlash(path)));
        }

        public void DeleteFile(string path)
        {
			File.Delete(Path.Combine(baseFolder, StripLeadingSlash(path)));
        }

        public bool FileExists(string path)
        {
			return File.Exists(Path.Combine(baseFolder, StripLeadingSlash(path)));
        }

	    public bool DirectoryExists(string path)
	    {
	        return Directory.Exists(Path.Combine(baseFolder, StripLeadingSlash(path)));
	    }

	    public Stream OpenFile(string path, EnumFileMode fileMode)
	    {
	        var sPath = Path.Combine(baseFolder, StripLeadingSlash(path));
	        // Translation happens before File.Open, so an unmapped mode throws
	        // NotImplementedException without touching the file system.
	        var iFileMode = EnumFileModeToFileMode(fileMode);
            return File.Open(sPath, iFileMode);
	    }

        public DateTimeOffset GetLastWriteTime(string path)
        {
			// The local DateTime from File.GetLastWriteTime converts implicitly to a
			// DateTimeOffset carrying the local offset.
			return File.GetLastWriteTime(Path.Combine(baseFolder, StripLeadingSlash(path)));
        }

		/// <summary>
		/// The paths returned are the given folder path (ending in "/") followed by each file name.
		/// </summary>
		public IEnumerable<string> EnumerateFiles(string path, string searchPattern)
		{
			// The relative path is rebuilt from the caller's string, e.g. path "/logs/" with file
			// "a.txt" yields "/logs/a.txt". ToList enumerates eagerly, so directory errors surface
			// during this call.
			return Directory.EnumerateFiles(Path.Combine(baseFolder, StripLeadingSlash(path)), searchPattern)
				.Select(file => path + Path.GetFileName(file)).ToList();
		}


		protected string StripLeadingSlash(string path)
		{
			// Only one slash is removed, e.g. "/data/x.bin" becomes "data/x.bin".
			if (path.StartsWith("/"))
			{
				return path.Substring(1);
			}

			return path;
		}

		protected System.IO.FileMode EnumFileModeToFileMode(EnumFileMode enumFileMode)
		{
			switch (enumFileMode)
			{
				case EnumFileMode.Append:
					return FileMode.Append;
				case EnumFileMode.Create:
					return FileMode.Create;
				case EnumFileMode.CreateNew:
					return FileMode.CreateNew;
				case EnumFileMode.Open:
					return FileMode.Open;
				case EnumFileMode.OpenOrCreate:
					return FileMode.OpenOrCreate;
				case EnumFileMode.Truncate:
					return FileMode.Truncate;

				// Any value outside the six mapped members reaches here.
				default:
					throw new NotImplementedException("no match for EnumFileMode: " + enumFileMode);
			}
		}
	}
}
