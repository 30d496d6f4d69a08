/*
 * Contract for the two-stage cache import: copy packages from a native drive into isolated
 * storage, then unpack the packages already in isolated storage and report one result per package.
 */
using System.Collections.Generic;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.mef;
using com.ixberel.portable.storage.native;

namespace com.ixberel.portable.esri
{
  public interface IEsriMaptileCacheImporter
  {
    /// <summary>
    /// Returns the native paths of the packages whose copies were made.
    /// </summary>
    IEnumerable<string> CopyCompactMaptileCacheTpkFilesFromNativeStorageToIsolatedStorage(
      INativeDrive drive,
      string sourceDirectory,
      IIsolatedAppStorage isolatedAppStorage,
      string isolatedStorageRelocationUrl,
      IMaptileProviderManager maptileProviderManager);

    IEnumerable<IImportEsriCompactMaptileCacheFromNativeStorageResult>
      ExtractEsriCompactMaptileCacheTpkFileInIsolatedStorageToIsolatedStorageRelocationBase(
        IIsolatedAppStorage isolatedAppStorage,
        string isolatedStorageUrlRootForTpk,
        string baseIsolatedStorageUrlForCompactCacheRelocation,
        IMaptileProviderManager maptileProviderManager);
  }
}
