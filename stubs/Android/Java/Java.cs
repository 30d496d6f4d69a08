// Stand-in for Mono.Android: the few Java.* types the code uses (Java.Lang.Object as a base, Java.IO.File
// for a path, Java.Util.BitSet for Wi-Fi configuration bits). Java.Lang is kept this small on purpose:
// the real one has Exception, Math, Thread and Process, whose names would clash with System's.
using System.Collections.Generic;

namespace Java.Lang
{
	public class Object
	{
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path)
		{
			AbsolutePath = System.IO.Path.GetFullPath(path);
		}

		public string AbsolutePath { get; }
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
