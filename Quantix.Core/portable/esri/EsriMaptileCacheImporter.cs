/*
 * Imports packaged tile caches in two stages. The copy method moves every file with the cache
 * extension from a native drive folder into an isolated storage folder, and returns the native
 * paths whose copies verified. The extract method unpacks packages through
 * UnZipIsolatedStorageEsriMaptileCacheFilesToIsolatedStorage and wraps each result. Extraction
 * reads whatever packages sit in the folder it is given, so it finds the copied ones only when
 * passed the same relocation folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.mef;
using com.ixberel.portable.storage.native;
using EnumFileMode = com.ixberel.portable.storage.native.EnumFileMode;

namespace com.ixberel.portable.esri
{
  public class EsriMaptileCacheImporter : EsriMaptileCacheImporterBase, IEsriMaptileCacheImporter
	{

    public IEnumerable<string> CopyCompactMaptileCacheTpkFilesFromNativeStorageToIsolatedStorage(
      INativeDrive nativeDrive,
      string sourceDirectory,
      IIsolatedAppStorage isolatedAppStorage,
      string isolatedStorageRelocationUrl,
      IMaptileProviderManager maptileProviderManager)
	  {
      var files = new List<string>();

	    try
      {
        if (nativeDrive.DirectoryExists(sourceDirectory))
        {
          isolatedAppStorage.CreateDirectory(isolatedStorageRelocationUrl);

          var filePaths = nativeDrive.EnumerateFiles(sourceDirectory);

          foreach (var filePath in filePaths)
          {
            if (filePath.ToLower().EndsWith(ESRI_MAPTILE_CACHE_EXTENSION))
            {
              // Every occurrence of sourceDirectory is removed from the path. For example, source
              // "/drive/maps" and file "/drive/maps/x" give the relocation URL + "/x".
              var destinationPath = isolatedStorageRelocationUrl + filePath.Replace(sourceDirectory, "");
              // A previous copy at the destination is removed before copying.
              isolatedAppStorage.DeleteFile(destinationPath);

              var sourceStream = nativeDrive.OpenFile(filePath, EnumFileMode.Open);

              if (sourceStream != null && CopyFromInputStreamToIsolatedStorageAndVerify(isolatedAppStorage, sourceStream, destinationPath))
              {
                // A null source stream or a failed verification leaves the file out of the
                // returned list.
                files.Add(filePath);
              }

              // On an OTG device the source is deleted only once the copy verified.
              if (nativeDrive.DriveType == EnumDriveType.OtgDevice && files.Contains(filePath))
              {
                nativeDrive.DeleteFile(filePath);
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        // An exception ends the loop, but the paths collected so far are still returned.
        Logger.Instance.LogException(e);
      }

      return files;
  }

    public IEnumerable<IImportEsriCompactMaptileCacheFromNativeStorageResult>
      ExtractEsriCompactMaptileCacheTpkFileInIsolatedStorageToIsolatedStorageRelocationBase(
        IIsolatedAppStorage isolatedAppStorage,
        string isolatedStorageUrlRootForTpk,
        string baseIsolatedStorageUrlForCompactCacheRelocation,
        IMaptileProviderManager maptileProviderManager)
    {
      var unZipper = new UnZipIsolatedStorageEsriMaptileCacheFilesToIsolatedStorage(
        isolatedAppStorage,
        isolatedStorageUrlRootForTpk,
        baseIsolatedStorageUrlForCompactCacheRelocation
        );

      var unzipResults = unZipper.UnZip();

      var copyResults = new List<IImportEsriCompactMaptileCacheFromNativeStorageResult>();

      // Every unzip result is wrapped, even one whose files did not all copy; SourceFiles counts
      // the archive's non-directory entries.
      foreach (var unzipResult in unzipResults)
      {
        var importEsriCompactMaptileCacheFromNativeStorageResult =
          new ImportEsriCompactMaptileCacheFromNativeStorageResult(
            unzipResult.SourcePath,
            unzipResult.PathOfConfigFile,
            unzipResult.SourceFiles
            );

        copyResults.Add(importEsriCompactMaptileCacheFromNativeStorageResult);
      }
      return copyResults;
  }
  }
}
