// Stand-in for the Android Support Library's Android.Support.V4.Provider.DocumentFile: a document tree
// is a folder on this machine, named by a file:// tree URI, and its documents are the files and folders
// in it. Android.Support.V4.Content is here only because the app names it in a using directive.
using System;
using System.IO;
using System.Linq;
using Android.Content;

namespace Android.Support.V4.Provider
{
	public class DocumentFile : Java.Lang.Object
	{
		private readonly string path;

		private DocumentFile(string path)
		{
			this.path = path;
		}

		public static DocumentFile FromTreeUri(Context context, Android.Net.Uri treeUri)
		{
			return new DocumentFile(treeUri.LocalPath);
		}

		public Android.Net.Uri Uri
		{
			get { return Android.Net.Uri.Parse(new System.Uri(path).AbsoluteUri); }
		}

		public string Name
		{
			get { return System.IO.Path.GetFileName(path); }
		}

		public bool IsDirectory
		{
			get { return Directory.Exists(path); }
		}

		public bool IsFile
		{
			get { return File.Exists(path); }
		}

		public bool Exists()
		{
			return IsDirectory || IsFile;
		}

		public bool CanWrite()
		{
			return Exists() && !new FileInfo(path).Attributes.HasFlag(FileAttributes.ReadOnly);
		}

		public long Length()
		{
			return IsFile ? new FileInfo(path).Length : 0;
		}

		/// <summary>
		/// Milliseconds since 1970 (UTC).
		/// </summary>
		public long LastModified()
		{
			return new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeMilliseconds();
		}

		public DocumentFile[] ListFiles()
		{
			return IsDirectory ? Directory.EnumerateFileSystemEntries(path).Select(entry => new DocumentFile(entry)).ToArray() : new DocumentFile[0];
		}

		public DocumentFile FindFile(string displayName)
		{
			var child = new DocumentFile(System.IO.Path.Combine(path, displayName));
			return child.Exists() ? child : null;
		}

		public DocumentFile CreateDirectory(string displayName)
		{
			return new DocumentFile(Directory.CreateDirectory(System.IO.Path.Combine(path, displayName)).FullName);
		}

		public DocumentFile CreateFile(string mimeType, string displayName)
		{
			var child = System.IO.Path.Combine(path, displayName);
			File.Create(child).Dispose();
			return new DocumentFile(child);
		}

		public bool Delete()
		{
			if (IsDirectory)
			{
				Directory.Delete(path, true);
			}
			else if (IsFile)
			{
				File.Delete(path);
			}
			else
			{
				return false;
			}
			return true;
		}
	}
}

namespace Android.Support.V4.Content
{
	/// <summary>
	/// Nothing of this namespace is used; the app only names it in a using directive.
	/// </summary>
	internal static class ContextCompat
	{
	}
}
