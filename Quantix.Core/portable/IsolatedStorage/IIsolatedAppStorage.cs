/*
 * File and directory operations on string paths in app storage; DtedProvider tests FileExists
 * before it creates a cell's directory and file, or opens a stored cell with a mode.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace com.ixberel.portable.IsolatedStorage
{
	public interface IIsolatedAppStorage
	{
		void CreateDirectory(string path);
		Stream CreateFile(string path);
		void DeleteDirectory(string path);
		void DeleteFile(string path);
		bool FileExists(string path);
		bool DirectoryExists(string path);
		Stream OpenFile(string path, EnumFileMode fileMode);
		DateTimeOffset GetLastWriteTime(string path);
		IEnumerable<string> EnumerateFiles(string path, string searchPattern);
	}
}
