/*
 * Immutable record of one unpacked package, except MaptilesCopied, which has a setter and isn't
 * set by the constructor. The importer fills the root path with the package file's path and the
 * file count with the archive's non-directory entries.
 */
namespace com.ixberel.portable.esri
{
  public class ImportEsriCompactMaptileCacheFromNativeStorageResult: IImportEsriCompactMaptileCacheFromNativeStorageResult
	{
	  public ImportEsriCompactMaptileCacheFromNativeStorageResult(
	    string pathInIsolatedStorageRoot,
      string pathInIsolatedStorageOfConfigFile,
	    int fileCountOfZipFile)
	  {
	    PathInIsolatedStorageRoot = pathInIsolatedStorageRoot;
      PathInIsolatedStorageOfConfigFile = pathInIsolatedStorageOfConfigFile;
      FileCountOfZipFile = fileCountOfZipFile;
    }

    public string PathInIsolatedStorageRoot { get; }
    public string PathInIsolatedStorageOfConfigFile { get; }
    public int FileCountOfZipFile { get; }
    public int MaptilesCopied { get; set; }
	}
}
