/*
 * Describes one unpacked tile package: its root and config file paths in isolated storage, and its
 * file counts.
 */
namespace com.ixberel.portable.esri
{
  public interface IImportEsriCompactMaptileCacheFromNativeStorageResult
  {
    string PathInIsolatedStorageRoot { get; }
    string PathInIsolatedStorageOfConfigFile { get; }
    int FileCountOfZipFile { get; }
    int MaptilesCopied { get;}
  }
}
