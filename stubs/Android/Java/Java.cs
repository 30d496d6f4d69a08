// Stand-in for Mono.Android: the few Java.* types the code uses (Java.Lang.Object as a base and IRunnable,
// Java.IO.File for a path, Java.Util.BitSet for Wi-Fi configuration bits; Org.Json, which the app only
// names in a using directive). Java.Lang is kept this small on purpose: the real one has Exception, Math,
// Thread and Process, whose names would clash with System's. Android's storage paths (/storage/...) lie
// under the folder of the setting QUANTIX_ANDROID_STORAGE on this machine; with no setting they stand as
// they are.
using System.Collections.Generic;

namespace Java.Lang
{
	public class Object
	{
	}

	public interface IRunnable
	{
		void Run();
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		private const string ANDROID_STORAGE = "/storage/";

		public File(string path)
		{
			var storage = Android.StandIn.Setting("QUANTIX_ANDROID_STORAGE");
			AbsolutePath = System.IO.Path.GetFullPath(storage != null && path.StartsWith(ANDROID_STORAGE) ? storage + path : path);
		}

		private File(string absolutePath, bool mapped)
		{
			AbsolutePath = absolutePath;
		}

		public string AbsolutePath { get; }

		public File ParentFile
		{
			get { return new File(System.IO.Path.GetDirectoryName(AbsolutePath), true); }
		}

		public bool Mkdirs()
		{
			if (System.IO.Directory.Exists(AbsolutePath))
			{
				return false;
			}
			System.IO.Directory.CreateDirectory(AbsolutePath);
			return true;
		}

		public bool RenameTo(File dest)
		{
			try
			{
				System.IO.File.Move(AbsolutePath, dest.AbsolutePath);
				return true;
			}
			catch (System.IO.IOException)
			{
				return false;
			}
		}
	}
}

namespace Java.Util
{
	public class BitSet : Java.Lang.Object
	{
		private readonly HashSet<int> bits = new HashSet<int>();

		public void Set(int bitIndex)
		{
			bits.Add(bitIndex);
		}

		public void Clear()
		{
			bits.Clear();
		}
	}
}

namespace Org.Json
{
	/// <summary>
	/// Nothing of this namespace is used; the app only names it in a using directive.
	/// </summary>
	internal class JSONObject
	{
	}
}
