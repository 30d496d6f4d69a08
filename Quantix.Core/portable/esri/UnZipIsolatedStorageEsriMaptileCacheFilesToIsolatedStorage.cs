/*
 * Unpacks the tile packages in one isolated storage folder into per-package folders under a base
 * path. UnZip walks each archive's entries, copies each file through
 * CopyFromZipArchiveToIsolatedStorageAndVerify, and tallies entries, copies and the conf.xml
 * location in an UnZipResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using com.ixberel.portable.IsolatedStorage;

namespace com.ixberel.portable.esri
{
  public class UnZipIsolatedStorageEsriMaptileCacheFilesToIsolatedStorage : EsriMaptileCacheImporterBase
  {
    private readonly IIsolatedAppStorage appStorage;
    private readonly string isolatedStorageUnzippedEsriCacheFilesBasePath;
    private readonly string isolatedStorageEsriTpkFilesFolder;

    public UnZipIsolatedStorageEsriMaptileCacheFilesToIsolatedStorage(
      IIsolatedAppStorage appStorage,
      string isolatedStorageEsriTpkFilesFolder,
      string isolatedStorageUnzippedEsriCacheFilesBasePath)
    {
      this.isolatedStorageUnzippedEsriCacheFilesBasePath = isolatedStorageUnzippedEsriCacheFilesBasePath;
      this.isolatedStorageEsriTpkFilesFolder = isolatedStorageEsriTpkFilesFolder;
      this.appStorage = appStorage;
    }

    /// <summary>
    /// Unpacks each package in the source folder into a folder of its own name under the base path,
    /// one result per package. Bundle names are written in upper case, as the tile lookup reads them.
    /// </summary>
    public IEnumerable<UnZipResult> UnZip()
    {
      var results = new List<UnZipResult>();

      try
      {
        var tpkFiles = new List<string>();

        // A missing source folder gives an empty list and creates nothing.
        if (appStorage.DirectoryExists(isolatedStorageEsriTpkFilesFolder))
        {
          appStorage.CreateDirectory(isolatedStorageUnzippedEsriCacheFilesBasePath);
          tpkFiles.AddRange(appStorage.EnumerateFiles(isolatedStorageEsriTpkFilesFolder, "*" + ESRI_MAPTILE_CACHE_EXTENSION));
        }

        foreach (var tpkFile in tpkFiles)
        {
          // The base path is prefixed directly, so it must end with a separator.
          var result = new UnZipResult(tpkFile, isolatedStorageUnzippedEsriCacheFilesBasePath + Path.GetFileNameWithoutExtension(tpkFile) + "/");
          using (var archive = new ZipArchive(appStorage.OpenFile(tpkFile, EnumFileMode.Open), ZipArchiveMode.Read))
          {
            foreach (var entry in archive.Entries)
            {
              // Both separators become '/'; a name ending in '/' is a directory entry, counted but
              // not copied.
              var name = entry.FullName.Replace('\\', '/');
              if (name.EndsWith("/"))
              {
                result.SourceDirectories++;
                continue;
              }
              result.SourceFiles++;
              // Example: "L05\r0080c0100.bundle" gives folder "L05/" and file "R0080C0100.bundle",
              // and a root entry has an empty folder. EndsWith is case-sensitive, so a file with
              // an upper-case extension isn't renamed.
              var folder = name.Substring(0, name.LastIndexOf('/') + 1);
              var fileName = name.Substring(folder.Length);
              if (fileName.EndsWith(EsriTpkMaptileProvider.EXTENSION_BUNDLE) || fileName.EndsWith(EsriTpkMaptileProvider.EXTENSION_BUNDLX))
              {
                fileName = Path.GetFileNameWithoutExtension(fileName).ToUpper() + Path.GetExtension(fileName);
              }
              appStorage.CreateDirectory(result.DestPath + folder);
              if (CopyFromZipArchiveToIsolatedStorageAndVerify(appStorage, entry, result.DestPath + folder + fileName))
              {
                result.CopiedFiles++;
              }
              // The path is recorded even if the copy failed, and a later conf.xml replaces an
              // earlier one.
              if (fileName.Equals("conf.xml", StringComparison.OrdinalIgnoreCase))
              {
                result.PathOfConfigFile = result.DestPath + folder + fileName;
              }
            }
          }
          // An archive with no files succeeds, as 0 copied equals 0 found.
          result.Result = result.CopiedFiles == result.SourceFiles;
          results.Add(result);
        }
      }
      catch (Exception e)
      {
        // An exception skips the current package and all remaining ones; results for earlier
        // packages are still returned.
        Logger.Instance.LogException(e);
      }
      return results;
    }

    /// <summary>
    /// True only when the written file has the entry's uncompressed length and every byte matches a
    /// fresh read of the entry. Any exception, including the ArgumentNullException thrown for a
    /// null stream, gives false.
    /// </summary>
    protected bool CopyFromZipArchiveToIsolatedStorageAndVerify(IIsolatedAppStorage isolatedStorage, ZipArchiveEntry entry, string path)
    {
      var rv = false;

      try
      {
        var inStream = isolatedStorage.FileExists(path) ? isolatedStorage.OpenFile(path, EnumFileMode.Create) : isolatedStorage.CreateFile(path);

        if (inStream == null)
          throw new ArgumentNullException();

        var sourceEntryStream = entry.Open();

        if (sourceEntryStream == null)
          throw new ArgumentNullException();

        var length = entry.Length;

        sourceEntryStream.CopyTo(inStream);
        sourceEntryStream.Dispose();

        inStream.Flush();
        inStream.Dispose();

        if (isolatedStorage.FileExists(path))
        {
          var inStreamInf = isolatedStorage.OpenFile(path, EnumFileMode.Open);
          var lenInStream = inStreamInf.Length;

          if (inStreamInf.Length == length)
          {
            // Reopened because CopyTo left the first entry stream at its end.
            sourceEntryStream = entry.Open();

            if (sourceEntryStream == null)
              throw new ArgumentNullException();


            int i;
            // ReadByte gives -1 past the end, so a short source breaks the loop. i reaches
            // lenInStream only when every byte matched, which happens at once for a zero-length
            // file.
            for (i = 0; i < lenInStream; i++)
            {
              var byteSrcFromFile = sourceEntryStream.ReadByte();
              var byteDstFromInStream = inStreamInf.ReadByte();

              if (byteSrcFromFile != byteDstFromInStream) break;
            }


            inStreamInf.Dispose();
            sourceEntryStream.Dispose();

            if (i == lenInStream)
            {
              rv = true;
            }
          }
        }
      }
      catch (Exception e)
      {
        Logger.Instance.LogException(e);
        rv = false;
      }

      return rv;
    }
  }
}
