/*
 * Writes an input stream into app storage at a path, replacing any file already there, then
 * reopens the written file and compares it byte by byte with the input. The result is true only
 * when the lengths match and every byte agrees; any exception is logged and reported as false.
 */
using com.ixberel.portable.IsolatedStorage;
using System;
using System.IO;

namespace com.ixberel.portable.esri
{
    public abstract class EsriMaptileCacheImporterBase
    {
        protected const string ESRI_MAPTILE_CACHE_EXTENSION = ".tpk";

        /// <summary>
        /// The input must be readable and seekable, because the check rereads it from offset zero.
        /// On the path that compares bytes, the input stream is disposed here.
        /// </summary>
        protected bool CopyFromInputStreamToIsolatedStorageAndVerify(
                            IIsolatedAppStorage appStorage, Stream inputStream, string destinationPath)
        {
            var returnCode = false;
            try
            {
                Stream outputStream = appStorage.FileExists(destinationPath)
                                            ? appStorage.OpenFile(destinationPath, EnumFileMode.Overwrite)
                                            : appStorage.CreateFile(destinationPath);
                // A storage that yields no stream ends up in the catch below, so the method
                // returns false.
                if (outputStream == null) throw new ArgumentNullException();
                inputStream.CopyTo(outputStream, 8192);
                // Rewinds the input so the comparison starts at its first byte.
                inputStream.Seek(0, SeekOrigin.Begin);
                outputStream.Flush();
                // The written file is closed before it is reopened for the check.
                outputStream.Dispose();

                // Verify
                if (appStorage.FileExists(destinationPath))
                {
                    Stream outputStreamCopy = appStorage.OpenFile(destinationPath, EnumFileMode.Open);
                    long lenOutputStreamCopy = outputStreamCopy.Length;
                    // A length mismatch skips the byte loop and leaves the result false.
                    if (outputStreamCopy.Length == inputStream.Length)
                    {
                        int i;
                        for (i = 0; i < lenOutputStreamCopy; i++)
                        {
                            if (inputStream.ReadByte() != outputStreamCopy.ReadByte()) break;
                        }
                        outputStreamCopy.Dispose();
                        inputStream.Dispose();
                        // i reaches the length only if no byte differed. For a 3-byte file that
                        // differs at index 1, i stops at 1 and the result stays false.
                        if (i == lenOutputStreamCopy) returnCode = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex);
                returnCode = false;
            }
            return returnCode;
        }
    }
}
