/*
 * Chooses the storage drives the app uses and scans an SD card or USB drive for flight history
 * directories whose paths start with DIR. HasFlights only checks whether one such directory
 * exists. FindAllFlights loads every such directory into FlightHistories on a background task and
 * reports progress through the update callback. FlightHistoriesLoading and the token source are
 * shared with ClearFindAllFlights, which either cancels a running load or empties the list.
 * GetFlightHistory, LoadFlightHistoryImageMetadata and UpdateFlightHistory then work on the loaded
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.ixberel.portable;
using com.ixberel.portable.geo;
using Newtonsoft.Json;
using com.ixberel.portable.storage.native;

namespace com.ixberel.pgcs.Quantix
{
    public class BoomFileSystem
    {
        private const string TAG = "BoomFileSystem";
        private const string NATIVE_FIELD_FOLDER = "quantix/";
        private readonly IStorageManager storageManager;
        public List<VehicleFlightHistory> FlightHistories { get; set; }
        public Boolean FlightHistoriesLoading { get; set; }
        /// <summary>
        /// ClearFindAllFlights cancels this source. FindAllFlights swaps in a new source after
        /// honoring a cancel, so one cancel stops only one load.
        /// </summary>
        private CancellationTokenSource flightHistoriesCancelTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Creates directory helper for easy access to directories and common methods
        /// </summary>
        /// <param name="storageManager">Application services for File IO</param>
        public BoomFileSystem(IStorageManager storageManager)
        {
            this.storageManager = storageManager;
            FlightHistories = new List<VehicleFlightHistory>();
            FlightHistoriesLoading = false;
        }

        /// <summary>
        /// Returns a path relative to the drive. It is "quantix/" normally, or "0/quantix/" when
        /// the chosen drive's volume label contains "/storage/emulated".
        /// </summary>
        public string GetQuantixDirectory()
        {
            var drive = GetDrive();
            var path = NATIVE_FIELD_FOLDER;
            if (drive.VolumeLabel.Contains("/storage/emulated"))
            {
                path = "0/" + path;
            }
            return path;            
        }

        public string GetQuantixDirectory(INativeDrive drive)
        {
            var path = NATIVE_FIELD_FOLDER;
            if (drive.VolumeLabel.Contains("/storage/emulated"))
            {
                path = "0/" + path;
            }
            return path;
        }

        // return the single character that the filesystem uses for delimiter in paths.
        public char GetFileDelimiter(INativeDrive drive)
        {
            return '\\';
        }

        /// <summary>
        /// Returns the drive where Quantix FIELD files are stored
        /// </summary>
        /// <returns>drive, or null if one can't be found</returns>
        public INativeDrive GetDrive(Boolean useSDCard = false, Boolean ignoreAndroidNativeDrive = false)
        {
            INativeFileSystem fileSystem = storageManager.NativeFileSystem;

            // Android returns a drive that corruptly ends up as drive (Name == c:) when it can't see an sd card,
            // but must be ignored if the sd card is available.
            var foundDrives = fileSystem.AvailableNativeDrives;
            // Starts with the first native drive whose name begins with "C:". It skips this when
            // the native list is null or ignoreAndroidNativeDrive is set.
            var drive = (foundDrives == null || ignoreAndroidNativeDrive ? null : foundDrives.FirstOrDefault(d => d.Name.StartsWith("C:")));
            // When useSDCard is set, an SD card replaces that choice and a USB drive replaces
            // both, so USB wins when both are present.
            if (useSDCard)
            {
                if (fileSystem.AvailableSdCardDrives.Count > 0)
                    drive = fileSystem.AvailableSdCardDrives[0];
                if (fileSystem.AvailableUsbDrives.Count > 0)
                    drive = fileSystem.AvailableUsbDrives[0];
            }

            // When no drive has been chosen yet, takes the last native drive in list order that
            // has an emulated-storage label, is ready, has Size over 100,000,000 and has FreeSpace
            // over 10,000,000. The loop keeps going after a match instead of stopping.
            if (drive == null && !ignoreAndroidNativeDrive && fileSystem.AvailableNativeDrives != null)
            {
                foreach (var d in fileSystem.AvailableNativeDrives)
                {
                    if (d.VolumeLabel.Contains("/storage/emulated") && d.Ready && d.Size > 100 * 1000 * 1000 && d.FreeSpace > 10 * 1000 * 1000)
                    {
                        drive = d;
                    }
                }                    
            }

            return drive;
        }

        /// <summary>
        /// Returns the SD card or USB drive, or null if one can't be found
        /// </summary>
        /// <returns>drive</returns>
        public INativeDrive GetSDDrive()
        {
            // Ignoring the native drive skips both the C: pick and the emulated fallback. Only an
            // SD card or USB drive can come back, with USB first.
            return GetDrive(true, true);
        }

        public Boolean HasFlights(INativeDrive sdCard = null)
        {
            if (sdCard == null)
            {
                sdCard = GetSDDrive();
                if (sdCard == null)
                {
                    return false;
                }
            }

            var driveRoot = TrunkPortFixDrive(sdCard);

            var dirs = sdCard.EnumerateDirectories(driveRoot);

            try
            {
                foreach (var dir in dirs)
                {
                    // Returns at the first path starting with root + "DIR". FindAllFlights also
                    // accepts paths starting with "/DIR".
                    if (dir.StartsWith(driveRoot + "DIR"))
                    {
                        return true;
                    }
                }
            }
            catch (IOException e)
            {
                // Errors raised while iterating the lazily enumerated directories are logged, and
                // the loaded histories are dropped. The method then returns false.
                Logger.Instance.LogMessage("HasFlights exception: " + e.Message.ToString());
                FlightHistories.Clear();
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage("HasFlights exception: " + e.Message.ToString());
                FlightHistories.Clear();
            }
            return false;
        }

        /// <summary>
        /// Returns true if the seaarched directory has mbtiles for offline maps.
        /// </summary>
        public Boolean HasMBTiles(INativeDrive sdCard = null)
        {
            if (sdCard == null)
            {
                sdCard = GetSDDrive();
                if (sdCard == null)
                {
                    return false;
                }
            }

            // Only checks that the satellite mbtiles directory exists, not that it holds files.
            return sdCard.DirectoryExists(@"ProgramData\EvviRio\Quantix2\maps\mbtiles\satellite\");
        }

        private string TrunkPortFixDrive(INativeDrive sdCard)
        {
            // Normalizes the root into the prefix used for path matching. "E:/" loses ":/" and
            // gains "/", giving "E/". A root ending in ":\" is kept as is. Any other root gets "/"
            // appended, so "/mnt/usb" becomes "/mnt/usb/".
            string rootFS = (sdCard.DriveRoot.EndsWith(":/") ?
                sdCard.DriveRoot.Remove(sdCard.DriveRoot.Length - 2) : sdCard.DriveRoot);
            return (rootFS.EndsWith(":\\") ? rootFS : rootFS + @"/");
        }

        /// <summary>
        /// Finds all directories with flights. This is a very slow operation
        /// since it must inspect every flight history's flight logs. It should be called
        /// rarely and only refreshed by a user action.
        /// </summary>
        public async Task<Boolean> FindAllFlights(FlightHistoryLoadUpdate update, INativeDrive sdCard = null)
        {
            // The flag is set before the task starts, so a ClearFindAllFlights call made right
            // away sees a load in progress and cancels instead of clearing.
            this.FlightHistoriesLoading = true;
            return await Task.Run(() =>
            {
                if (sdCard == null)
                {
                    sdCard = this.GetSDDrive();
                    if (sdCard == null)
                    {
                        FlightHistoriesLoading = false;
                        // Every early stop, whether from no drive or a cancel, reports (false,
                        // false, 0, 0).
                        update(false, false, 0, 0);
                        return false;
                    }
                }
                update(true, false, 100, 0);

                FlightHistories.Clear();

                try
                {
                    var drive = GetDrive();

                    // Without write permission, the worker spins with no timeout until GetSDDrive
                    // reports Write. It then continues with that drive.
                    if (!sdCard.Permissions.HasFlag(Permissions.Write))
                    {
                        // Just wait until the user acts on the permission dialog box.
                        SpinWait.SpinUntil(() => this.GetSDDrive().Permissions.HasFlag(Permissions.Write));
                        sdCard = this.GetSDDrive();
                    }
                    var driveRoot = TrunkPortFixDrive(sdCard);

                    var dirs = sdCard.EnumerateDirectories(driveRoot);
                    // Histories are added in the reverse of enumeration order.
                    dirs = dirs.Reverse();

                    var totalHistories = 0;
                    var loadingHistories = 0;
                    List<String> historyDirs = new List<String>();
                    // This first pass only counts matching directories, so the progress total is
                    // known before the slow loading pass begins.
                    foreach (var dir in dirs)
                    {
                        // Cancellation is checked once per directory in each pass, so a directory
                        // already being loaded finishes first. On cancel the list is cleared, the
                        // token source is replaced and false is returned.
                        if (this.flightHistoriesCancelTokenSource.IsCancellationRequested)
                        {
                            FlightHistories.Clear();
                            FlightHistoriesLoading = false;
                            flightHistoriesCancelTokenSource = new CancellationTokenSource();
                            update(false, false, 0, 0);
                            return false;
                        }
                        if (dir.StartsWith(driveRoot + "DIR") || dir.StartsWith(@"/DIR"))
                        {
                            totalHistories++;
                            historyDirs.Add(dir);
                        }
                    }
                    update(true, false, totalHistories, loadingHistories);

                    foreach (var dir in historyDirs)
                    {
                        if (this.flightHistoriesCancelTokenSource.IsCancellationRequested)
                        {
                            FlightHistories.Clear();
                            FlightHistoriesLoading = false;
                            flightHistoriesCancelTokenSource = new CancellationTokenSource();
                            update(false, false, 0, 0);
                            return false;
                        }
                        Logger.Instance.LogMessage("Loading Flight History in directory " + dir);
                        // A null result drops that directory from the total, so the two counts
                        // still meet. For example, five directories with one null end at total 4,
                        // loaded 4.
                        var flightHistory = VehicleFlightHistory.CreateVehicleFlightHistory(drive, sdCard, dir);
                        if (flightHistory != null)
                        {
                            flightHistory.CacheStorage = this.storageManager;
                            // Each cache directory is the quick-look overlay prefix followed by
                            // the history's LastFlown value.
                            flightHistory.CacheDirectory = FieldManager.URL_QUICKLOOKZOOM_OVERLAY_PREFIX + flightHistory.LastFlown;
                            FlightHistories.Add(flightHistory);
                            loadingHistories++;
                        } else
                        {
                            totalHistories--;
                        }
                        update(true, false, totalHistories, loadingHistories);
                    }
                }
                catch (IOException e)
                {
                    Logger.Instance.LogMessage("Flight History Loading exception: " + e.Message.ToString());
                    // Any failure discards the histories loaded so far. Control still reaches the
                    // final update, which reports 0 and 0, and the method returns false.
                    FlightHistories.Clear();
                }
                catch (Exception e) {
                    Logger.Instance.LogMessage("Flight History Loading exception: " + e.Message.ToString());
                    FlightHistories.Clear();
                }

                FlightHistoriesLoading = false;
                var count = FlightHistories.Count;
                update(false, true, count, count);
                return FlightHistories.Count > 0;
            });
         }

        public void ClearFindAllFlights()
        {
            // A running load is only cancelled here, because the loader clears the list itself
            // when it sees the cancel.
            if (FlightHistoriesLoading)
            {
                flightHistoriesCancelTokenSource.Cancel();
            } else
            {
                FlightHistories.Clear();
            }
        }


        public int LoadFlightHistoryImageMetadata(AreaDefinition field, string flightDate)
        {
            // Returns -1 when no loaded history matches, otherwise LoadImageMetadata's result.
            var flightHistory = GetFlightHistory(field, flightDate);
            if (flightHistory == null)
            {
                return -1;
            }

            return flightHistory.LoadImageMetadata();
        }

        public VehicleFlightHistory GetFlightHistory(AreaDefinition field, string flightDate)
        {
            // Linear search that returns the first history matching the field and date, or null.
            // It depends on FindAllFlights having filled the list.
            foreach (var flightHistory in FlightHistories)
            {
                if (flightHistory.IsCorrectFlightHistory(field, flightDate))
                {
                    return flightHistory;
                }
            }
            return null;
        }

        public void UpdateFlightHistory(VehicleFlightHistory v)
        {
            // Replaces every matching entry, not just the first. Nothing is added when no entry
            // matches.
            for (int i = 0; i < FlightHistories.Count; i++)
            {
                if (FlightHistories[i].IsCorrectFlightHistory(v))
                {
                    FlightHistories[i] = v;
                }
            }
        }
    }
}
