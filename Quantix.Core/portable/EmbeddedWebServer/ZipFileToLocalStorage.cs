#region Usings
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

using com.ixberel.portable.application.framework;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.http;
#endregion Usings

namespace com.ixberel.portable.EmbeddedWebServer
{
#region class ZipFileToLocalStorage
    /// <summary>
    /// Unpacks zip files embedded as assembly resources into isolated storage. A side archive of
    /// entry dates is kept for each resource zip, so files whose date has not moved are not
    /// rewritten.
    /// </summary>
    public class ZipFileToLocalStorage : IZipFileToLocalStorage
    {
        private const string TAG = "ZipFileToLocalStorage";
        /// <summary>
        /// 8192 bytes, used both as the buffer for stream copies and in the allocation at the start
        /// of each unzip.
        /// </summary>
        private const int BUFFER_SIZE = 4096 * 2;
        /// <summary>
        /// Replaces ".zip" in the resource name to give the name of the dates archive, e.g.
        /// "a.b.site.zip" becomes "a.b.site_zip_entry_dates.zip".
        /// </summary>
        private const string ZIP_ENTRY_DATES_DOT_ZIP = "_zip_entry_dates.zip";

        private readonly IIsolatedAppStorage isolatedAppStorage;
        /// <summary>
        /// A single lock per instance serialises every unzip, so two callers never write the same
        /// dates archive or target files at once.
        /// </summary>
        private readonly object syncLock;


        #region Constructors
        public ZipFileToLocalStorage(IIsolatedAppStorage isolatedAppStorage)
        {
            this.isolatedAppStorage = isolatedAppStorage;
            syncLock = new object();
        }
        #endregion Constructors

        /// <summary>
        /// Get the plugin content zip file copied to local disk (so we need comparisons between the ones on the disk and the ones in the resources.)
        /// Copy all the resource zip files to disk so we don't have to go through the resources each time
        /// we don't With the zip date file, we know which is the most recent one.
        /// </summary>
        /// <param name="sortedPlugins"></param>
        public virtual void EnsurePluginZipFileResourcesAreLocallyAvailable(IEnumerable<IPlugin> sortedPlugins)
        {
            // Plugins are handled in the order given, so when two plugins write the same path, the
            // later one's file is the one that stays.
            foreach (IPlugin plugin in sortedPlugins)
            {
                if (plugin.Attributes.HasStaticContent)
                {
                    Assembly referencedAssembly = plugin.GetType().GetTypeInfo().Assembly;
                    string baseFolderString = plugin.Attributes.UrlAttributes.BaseUrl;
                    IReadOnlyDictionary<string, string> zipLibrary = plugin.Attributes.FullyQualifiedResourceZipFileNameLookup;
                    // A lookup of subfolder to resource takes precedence. The default resource is
                    // used only when the lookup is null. An empty lookup unpacks nothing.
                    if (zipLibrary != null)
                    {
                        foreach (string subFolder in zipLibrary.Keys)
                        {
                            string resourceZipFileFullyQualifiedName = null;
                            if (zipLibrary.TryGetValue(subFolder, out resourceZipFileFullyQualifiedName))
                            {
                                // Each subfolder is unpacked under BaseUrl + subFolder + "/", e.g.
                                // BaseUrl "/site/" with subfolder "img" gives "/site/img/".
                                EnsureZipFileResourceIsLocallyAvailable(referencedAssembly,
                                                                        resourceZipFileFullyQualifiedName,
                                                                        baseFolderString + subFolder + "/");
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(plugin.Attributes.DefaultFullyQualifiedZipFileResourceName))
                    {
                        EnsureZipFileResourceIsLocallyAvailable(referencedAssembly,
                                                                plugin.Attributes.DefaultFullyQualifiedZipFileResourceName,
                                                                baseFolderString);
                    }
                }
            }
        }

        /// <summary>
        /// Get the plugin content zip file copied to local disk (so we need comparisons between the ones on the disk and the ones in the resources.)
        /// Copy all the resource zip files to disk so we don't have to go through the resources each time
        /// we don't With the zip date file, we know which is the most recent one.
        /// </summary>
        /// <param name="applications"></param>
        public virtual void EnsureApplicationZipFileResourcesAreLocallyAvailable(IEnumerable<IApplication> applications)
        {
            // Mirrors the plugin version, but uses the assembly and URL attributes that each
            // application supplies.
            foreach (IApplication application in applications)
            {
                if (application.FullyQualifiedResourceZipFileNameLookup != null)
                {
                    foreach (string subFolder in application.FullyQualifiedResourceZipFileNameLookup.Keys)
                    {
                        if (application.FullyQualifiedResourceZipFileNameLookup != null)
                        {
                            string resourceZipFileFullyQualifiedName = null;
                            if (application.FullyQualifiedResourceZipFileNameLookup.TryGetValue(subFolder, out resourceZipFileFullyQualifiedName))
                            {
                                EnsureZipFileResourceIsLocallyAvailable(application.ReferencedAssembly,
                                                                        resourceZipFileFullyQualifiedName,
                                                                        application.UrlAttributes.BaseUrl + subFolder + "/");
                            }
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(application.DefaultFullyQualifiedZipFileResourceName))
                {
                    EnsureZipFileResourceIsLocallyAvailable(application.ReferencedAssembly,
                                                            application.DefaultFullyQualifiedZipFileResourceName,
                                                            application.UrlAttributes.BaseUrl);
                }
            }
        }

        #region Unzipper
        /// <summary>
        /// Any failure inside is logged and swallowed, so a bad resource skips only that zip and
        /// never stops the caller's loop.
        /// </summary>
        protected void EnsureZipFileResourceIsLocallyAvailable(Assembly assembly,
                                                               string resourceZipFileFullyQualifiedName,
                                                               string baseFolderString)
        {
            var buffer = new byte[BUFFER_SIZE];

            lock (syncLock)
            {
                try
                {
                    const string ZIP_FILE_EXTENSION = ".zip";

                    // Storage paths are lower-cased so URL lookups match regardless of case. Entry
                    // names inside the zip keep their case.
                    baseFolderString = baseFolderString.ToLower();

                    // Read the plugin zip file stored as a resource and unzip it into local storage.
                    if (assembly.GetManifestResourceNames().Contains(resourceZipFileFullyQualifiedName))
                    {
                        using (Stream inputStream = assembly.GetManifestResourceStream(resourceZipFileFullyQualifiedName))
                        {
                            if (inputStream == null) throw new ArgumentNullException();
                            Logger.Instance.LogMessage("ZipFileToLocalStorage: Got input stream from Manifest Resource.");
                            using (var zipInputArchive = new ZipArchive(inputStream, ZipArchiveMode.Read))
                            {
                                Logger.Instance.LogMessage("ZipFileToLocalStorage: Got ZipArchive in read mode.");

                                var zipDictionary = new Dictionary<string, string>();

                                // An empty base folder throws, but the catch below only logs it,
                                // so that zip is skipped.
                                if (string.IsNullOrEmpty(baseFolderString)) throw new ArgumentNullException();
                                if (!baseFolderString.EndsWith("/"))
                                    baseFolderString += "/";

                                isolatedAppStorage.CreateDirectory(baseFolderString);

                                string fullyQualifiedZipDatesFileName = resourceZipFileFullyQualifiedName.Replace(ZIP_FILE_EXTENSION, ZIP_ENTRY_DATES_DOT_ZIP);

                                // Must be checked before OpenOrCreate, which always makes the file
                                // exist. Update mode is only valid on an archive that already has
                                // content.
                                bool needToLoadExistingArchive = isolatedAppStorage.FileExists(fullyQualifiedZipDatesFileName);
                                Stream zzipEntryDatesStream = isolatedAppStorage.OpenFile( fullyQualifiedZipDatesFileName,
                                                                                            EnumFileMode.OpenOrCreate);
                                if (zzipEntryDatesStream == null) throw new InvalidOperationException("Unable to create ZipEntryDatesStream.");
                                string baseFolderFullyQualified = baseFolderString;

                                // The dates here are not so much to make sure we don't overwrite new files with old files, but just so we don't rewrite the
                                // same files if they aren't needed.  How we are going to use them is to store information about what was unzipped into local
                                // storage and when.  That way if a plugin zip file is later updated and then unzipped into local storage, the new files will
                                // overwrite the older ones properly.
                                ZipArchive zipEntryDatesArchive = null;
                                // Try to open it in update mode
                                try { zipEntryDatesArchive = new ZipArchive(zzipEntryDatesStream, needToLoadExistingArchive ? ZipArchiveMode.Update : ZipArchiveMode.Create); }
                                catch (System.Exception ex)
                                {
                                    Logger.Instance.LogException(ex);
                                    zipEntryDatesArchive?.Dispose();
                                    zipEntryDatesArchive = null;
                                }

                                // Seemingly because there is no file, but then we still need to create the dates archive, i guess?
                                if (zipEntryDatesArchive == null)
                                {
                                    // Try to create it
                                    try { zipEntryDatesArchive = new ZipArchive(zzipEntryDatesStream, ZipArchiveMode.Create); }
                                    catch (System.Exception ex)
                                    {
                                        Logger.Instance.LogException(ex);
                                        zipEntryDatesArchive?.Dispose();
                                        zipEntryDatesArchive = null;
                                    }
                                }

                                if (zipEntryDatesArchive == null) throw new InvalidOperationException("Unable to create ZipEntryDatesStream.");

                                // Disposing the archive writes its central directory to the dates
                                // stream, so the new dates are saved only after this block ends.
                                using (zipEntryDatesArchive)
                                {
                                    var baseFolderOfInput = GetBaseFolderOfZipFile(zipInputArchive);
                                    var basicFolderName = string.Empty;

                                    // Make all the folder entries.  We can't copy the resource zips perfectly into output zips because we
                                    // need to merge more than one resource zip into an output zip, and we need to be able to store newly generated
                                    // style sheets and pages, so we can't have read only resources have a writable entry.  And we need to be able to
                                    // delete entries, also, for files not needed anymore. So we copy the zips into local storage
                                    // and unzip them there with the isolated storage API.
                                    foreach (ZipArchiveEntry zae in zipInputArchive.Entries)
                                    {
                                        // Removing the file name leaves the folder prefix, e.g.
                                        // "css/site.css" gives "css/". Directory entries have an
                                        // empty Name and are kept whole.
                                        basicFolderName = !string.IsNullOrEmpty(zae.Name) ? zae.FullName.Replace(zae.Name, "") : zae.FullName;
                                        if (!zipDictionary.ContainsKey(basicFolderName))
                                        {
                                            var fullStoragePathFolderName = baseFolderString + basicFolderName;
                                            if (baseFolderOfInput?.Length > 0)
                                            {
                                                // Used only when the zip has a common root. The root
                                                // is removed and the base folder is not prepended.
                                                fullStoragePathFolderName = basicFolderName.Replace(baseFolderOfInput, "");
                                            }
                                            zipDictionary.Add(basicFolderName, fullStoragePathFolderName);
                                            isolatedAppStorage.CreateDirectory(fullStoragePathFolderName);
                                        }
                                    }
                                    // now that we have all the full names folder name keys we don't need an accumulator and can just use the output value directly.
                                    foreach (ZipArchiveEntry zae in zipInputArchive.Entries)
                                    {
                                        string key = null;

                                        // Treated as a directory only when both the length is zero
                                        // and the name is empty. An empty file with a name is
                                        // still copied.
                                        bool isDirectoryName = zae.Length == 0 && string.IsNullOrEmpty(zae.Name);

                                        // Get the folder, but if the entry is a folder name we get the name and if its a file we get the name prefix without the last dot and word at the end.
                                        key = isDirectoryName ? zae.FullName : zae.FullName.Replace(zae.Name, "");

                                        // Get the value of the folder.
                                        if (!zipDictionary.TryGetValue(key, out baseFolderFullyQualified))
                                        {
                                            // Both passes derive the key the same way, so this
                                            // throw is reached only if the two derivations
                                            // disagree.
                                            throw new Exception("Unexpected lookup failure.");
                                        }

                                        // If this is a file then get the filename path and unzip it.
                                        if (!isDirectoryName)
                                        {
                                            // The date in the zip folder does not match the date in local storage.
                                            var fileFullName = baseFolderFullyQualified + zae.Name;
                                            // The file is copied when it is missing locally, or
                                            // when the dates check reports a change. The dates
                                            // check is skipped for missing files, so their date is
                                            // not recorded on this pass.
                                            if (!isolatedAppStorage.FileExists(fileFullName) || !IsZipEntryAlreadyCopiedToLocalStorage(zae, zipEntryDatesArchive))
                                            {
                                                int numberOfCounts = 0;
                                                // Up to three attempts. If all fail, numberOfCounts
                                                // ends at 3, the failure is logged and the stale or
                                                // partial file is removed, so that the next run
                                                // copies it again whatever date was stored.
                                                for (numberOfCounts = 0; numberOfCounts < 3; numberOfCounts++)
                                                {
                                                    if (CopyFromZipArchiveToLocalStorageAndVerify(isolatedAppStorage, zae, fileFullName))
                                                    {
                                                        Logger.Instance.LogMessage("ZipFileToLocalStorage: copied " + zae.FullName + " to " + fileFullName + " Bytes: " + zae.Length);
                                                        break;
                                                    }
                                                }
                                                if (numberOfCounts >= 3)
                                                {
                                                    Logger.Instance.LogMessage("Unable to copy " + fileFullName + " to local storage.");
                                                    isolatedAppStorage.DeleteFile(fileFullName);
                                                }
                                            }
                                        }
                                    }
                                    // Flushes the dates stream before the archive is disposed.
                                    zzipEntryDatesStream.Flush();
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Instance.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Counts the non-empty path parts, e.g. "a//b/" gives 2.
        /// </summary>
        protected int Segments(string fullName)
        {
            return fullName.Split('/').Count(t => t.Length > 0);
        }

        /// <summary>
        /// Always returns an empty string, so the root-stripping branch never runs.
        /// </summary>
        protected string GetBaseFolderOfZipFile(ZipArchive zipArchive)
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns true only when the stored file has the entry's length and the same bytes. Any
        /// exception returns false, so the caller retries.
        /// </summary>
        protected bool CopyFromZipArchiveToLocalStorageAndVerify(IIsolatedAppStorage appStorage, ZipArchiveEntry entry, string path)
        {
            var copiedSuccessfully = false;

            // What we care about is the date in the entry and whethre it changed, because we are copying the new
            // one to the local storage, so its date will always be newer in local storage then the resources.
            try
            {
                // An existing file is truncated so that leftover tail bytes from a longer old
                // version cannot survive.
                Stream outputStream = appStorage.FileExists(path)
                                        ? appStorage.OpenFile(path, EnumFileMode.Truncate)
                                        : appStorage.CreateFile(path);
                if (outputStream == null) throw new ArgumentNullException();
                Stream inputStream = entry.Open();
                if (inputStream == null) throw new ArgumentNullException();

                var length = entry.Length;
                // The input is disposed and the output flushed and closed before verifying, so the
                // reread sees the bytes on disk.
                inputStream.CopyTo(outputStream, BUFFER_SIZE);
                inputStream.Dispose();
                outputStream.Flush();
                outputStream.Dispose();

                // make sure what we wrote matches the original
                if (appStorage.FileExists(path))
                {
                    Stream localStorageFileStream = appStorage.OpenFile(path, EnumFileMode.Open);

                    var outputLength = localStorageFileStream.Length;
                    // First byte match
                    if (localStorageFileStream.Length == length)
                    {
                        // A zip entry stream cannot seek, so the entry is opened again to compare
                        // from the start.
                        inputStream = entry.Open();
                        if (inputStream == null) throw new ArgumentNullException();
                        int i = 0;
                        // Then content compare
                        for (i = 0; i < outputLength; i++)
                        {
                            // Byte-by-byte comparison. ReadByte returns -1 at the end, so a short
                            // stream counts as a mismatch.
                            if (inputStream.ReadByte() != localStorageFileStream.ReadByte()) { break; }
                        }

                        localStorageFileStream.Dispose();
                        inputStream.Dispose();

                        // If the content compare successced then our copy operation has succeeded.
                        if (i == outputLength)
                        {
                            copiedSuccessfully = true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Report that it wasn't copied correctly.
                Logger.Instance.LogException(ex);
                copiedSuccessfully = false;
            }

            return copiedSuccessfully;
        }

        /// <summary>
        /// Check the date of the resource package against the ones we have in local storage.
        /// </summary>
        /// <param name="candidate"></param>
        /// <param name="zipEntryDatesArchive"></param>
        /// <returns>If the candidate zip entry is the same or later than the one in the zipfile date helper archive then
        /// </returns>
        protected bool IsZipEntryAlreadyCopiedToLocalStorage(ZipArchiveEntry candidate, ZipArchive zipEntryDatesArchive)
        {
            var entryUnchanged = false;
            var entryFound = false;

            // In Create mode Entries cannot be read, so every entry is treated as new and added.
            if (zipEntryDatesArchive.Mode == ZipArchiveMode.Update)
            {
                foreach (var entry in zipEntryDatesArchive.Entries.Where(entry => candidate.Name.Length > 0 && candidate.Name.Equals(entry.Name) && candidate.FullName.Equals(entry.FullName)))
                {
                    entryFound = true;
                    // Compared in UTC ticks, so time-zone offsets do not cause recopies.
                    entryUnchanged = candidate.LastWriteTime.ToUniversalTime().Ticks <= entry.LastWriteTime.ToUniversalTime().Ticks;
                    if (entryUnchanged) { break; }
                    // Stores the newer date so that the next run sees this entry as unchanged.
                    entry.LastWriteTime = candidate.LastWriteTime;
                    break;
                }
            }

            if (!entryFound)
            {
                // With a new archive, duplicate names may be added on repeated calls, since
                // nothing is looked up first.
                ZipArchiveEntry newEntry = zipEntryDatesArchive.CreateEntry(candidate.FullName);
                newEntry.LastWriteTime = candidate.LastWriteTime;
            }
            return entryUnchanged;
        }
        #endregion Unzipper
    }
#endregion class ZipFileToLocalStorage
}
