/*
 * Watches Android storage for drives that appear, disappear or become usable, and keeps a saved
 * list of drives that are reached through the Storage Access Framework. StartMonitoring launches
 * one long-running task. That task subscribes to USB broadcast and permission events and loads the
 * saved drive list from isolated storage. Then, every two seconds, it compares the drives visible
 * now with those from the previous pass and test-writes to each known framework drive. Drives that
 * come and go are sorted into SD card, USB or unknown and reported through the base class Invoke
 * methods, and changes to a framework drive's permissions or ready state are written back as JSON.
 * The drive lists are shared by the monitor task, the USB event handlers and permission callbacks,
 * and the shown methods guard them with syncLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Hardware.Usb;
using Android.OS;
using Android.Support.V4.Provider;
using com.ixberel.lib.core.Droid;
using com.ixberel.portable.CouchbaseLite;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.storage.native;
using Newtonsoft.Json;

namespace com.ixberel.portable.application.framework
{
    /// <summary>
    /// Subclasses supply OnUsbDevicePermissionGranted. The previous-pass lists
    /// lastAvailableDriveList, lastAvailableSdCardDrivesList and lastAvailableUsbDrivesList, the
    /// permissionGranted event and the Invoke methods are inherited, since this non-partial class
    /// does not declare them.
    /// </summary>
    abstract public class DroidFileSystemMonitorCommon : NativeFileSystemPclBase2
    {
        const string TAG = "DroidFileSystemMonitorCommon: ";
        const string ISOLATED_STORAGE_AV_FOLDER = "/AV/";
        const string NATIVE_STORAGE_TEST_FOLDER_BASE = "/test";
        const string ISOLATED_STORAGE_KNOWN_SAF_DRIVES_URL = "/AV/SAFDriveList.txt";
        /// <summary>
        /// Pause between monitor passes. The wait is on the cancellation wait handle, so
        /// StopMonitoring cuts it short instead of waiting the full 2000 ms.
        /// </summary>
        const int MONITOR_TASK_UPDATE_RATE_MS = 2000;
        protected Context context;
        /// <summary>
        /// Each call builds new DroidNativeDrive objects from System.IO.DriveInfo. Only values
        /// copied from the framework list below carry over from earlier results.
        /// </summary>
        public override IEnumerable<INativeDrive> AvailableNativeDrives
        {
            get
            {
                var results = System.IO.DriveInfo.GetDrives().Select<System.IO.DriveInfo, DroidNativeDrive>(drive => new DroidNativeDrive(drive)).Cast<INativeDrive>().ToList();
                lock (syncLock)
                {
                    // When no framework drives are known yet, Connected keeps the default
                    // DroidNativeDrive gives it and nothing is copied.
                    if (storageAccessFrameworkDrives.Count > 0)
                    {
                        foreach (DroidNativeDrive drive in results)
                        {
                            drive.Connected = true;
                            // Matching is by Name only: a live drive whose Name equals a framework
                            // entry's Name takes that entry's permissions, type, access flag,
                            // ready flag and root URI.
                            var accessFrameworkDrive = RetrieveDriveFromList(drive.Name, storageAccessFrameworkDrives);
                            if (accessFrameworkDrive != null)
                            {
                                drive.Permissions = accessFrameworkDrive.Permissions;
                                drive.DroidDriveType = accessFrameworkDrive.DroidDriveType;
                                drive.AccessWithStorageAccessFramework = accessFrameworkDrive.AccessWithStorageAccessFramework;
                                drive.Ready = accessFrameworkDrive.Ready;
                                drive.StorageAccessFrameworkPermissionRoot = accessFrameworkDrive.StorageAccessFrameworkPermissionRoot;
                            }
                        }
                    }
                }
                return results;
            }
        }

        readonly string nativeStorageTestFolder;
        System.Threading.CancellationTokenSource cancelTokenSource;
        System.Threading.Tasks.Task monitorTask;
        protected IDocumentManager documentManager;
        protected IIsolatedAppStorage isolatedAppStorage;
        /// <summary>
        /// Guards storageAccessFrameworkDrives and the inherited drive lists. Monitor locks are
        /// reentrant, so helpers such as DriveIsInList can lock again while a caller already holds
        /// the lock.
        /// </summary>
        protected object syncLock;
        protected INativeDrive nativeDriveAwaitingPermission;
        protected string nativeDriveAwaitingPermissionPath;
        /// <summary>
        /// Known framework drives, restored from the JSON file when monitoring starts and extended
        /// as new removable drives are seen; entries are matched to live drives by Name.
        /// </summary>
        protected IList<DroidNativeDrive> storageAccessFrameworkDrives;
        protected UsbBroadcastReceiver usbBroadcastReceiver;
        protected UsbManager usbManager;
        protected string externalStorageDirectory;
        protected INativeDrive externalStorageDirectoryNativeDrive;

        abstract protected void OnUsbDevicePermissionGranted(UsbDevice usbDevice);

        protected DroidFileSystemMonitorCommon(IDocumentManager documentManager, IIsolatedAppStorage isolatedAppStorage)
        {
            this.documentManager = documentManager;
            this.isolatedAppStorage = isolatedAppStorage;
            // Per-process folder name: for example, process id 1234 gives "/test1234/", so the
            // probe folder differs between processes.
            nativeStorageTestFolder = NATIVE_STORAGE_TEST_FOLDER_BASE + Process.MyPid() + "/";
            monitorTask = null;
            syncLock = new object();
            // Gives cancelTokenSource a value before monitoring starts; StartMonitorTask replaces
            // it with a new source on every start.
            cancelTokenSource = new System.Threading.CancellationTokenSource();
            storageAccessFrameworkDrives = new List<DroidNativeDrive>();
        }


        /// <summary>
        /// Locks on the instance and starts only when no task exists, so a second call during
        /// monitoring is ignored and does not replace the context or the receiver. The context must
        /// be stored before the task starts, because GetRoot uses it while saved drives are being
        /// loaded.
        /// </summary>
        public void StartMonitoring(Context ctx, UsbBroadcastReceiver receiver)
        {
            lock (this)
            {
                if (monitorTask == null)
                {
                    context = ctx;
                    usbBroadcastReceiver = receiver;
                    usbManager = (UsbManager)ctx.GetSystemService(Context.UsbService);
                    StartMonitorTask();
                }
            }
        }

        /// <summary>
        /// Blocks the caller until the monitor task has left its loop and removed its handlers.
        /// Afterwards StartMonitoring can start a new task, which gets a new token source.
        /// </summary>
        public void StopMonitoring()
        {
            lock (this)
            {
                if (monitorTask != null)
                {
                    Logger.Instance.LogMessage("DroidFileSystemMonitorCommon:  StopMonitoring");
                    cancelTokenSource?.Cancel();
                    monitorTask.Wait();
                    monitorTask = null;
                }
            }
        }

        protected void StartMonitorTask()
        {
            // A new source is needed on each start because a cancelled source cannot be reset.
            cancelTokenSource = new System.Threading.CancellationTokenSource();
            // LongRunning asks the default scheduler for a dedicated thread for this endless loop.
            // CancellationToken.None means the body always starts, and the loop checks for
            // cancellation itself.
            monitorTask = System.Threading.Tasks.Task.Factory.StartNew(
                () =>
                {
                    Logger.Instance.LogMessage("DroidFileSystemMonitorCommon:  Monitor task starting.");
                    // The token source is created before the task starts, so StopMonitoring
                    // cancels the same source that the loop checks.
                    usbBroadcastReceiver.usbDeviceAdded += DeviceInsertedEvent;
                    usbBroadcastReceiver.usbDeviceRemoved += DeviceRemovedEvent;
                    usbBroadcastReceiver.usbPermissionGranted += DevicePermissionGrantedEvent;
                    permissionGranted += OnPermissionGranted;
                    Logger.Instance.LogMessage("DroidFileSystemMonitorCommon:  LoadKnownStorageAccessFrameworkDrives");
                    // Runs before the first pass, so newly seen drives are matched against the
                    // saved framework list and keep their stored values.
                    LoadKnownStorageAccessFrameworkDrives();
                    Logger.Instance.LogMessage("DroidFileSystemMonitorCommon:  Starting while loop");
                    while (!cancelTokenSource.IsCancellationRequested)
                    {
                        try
                        {
                            // Order matters: the list comparison first records the current drives
                            // and framework entries, and then the ready test runs over that fresh
                            // list.
                            DetectDriveListChanges();
                            DetectStorageAccessFrameworkDrivesReadyState();
                        }
                        catch (Exception ex)
                        {
                            // An exception from a pass is logged and the loop carries on with the
                            // next pass.
                            Logger.Instance.LogException(ex);
                        }
                        finally
                        {
                            if (!cancelTokenSource.IsCancellationRequested)
                            {
                                // Returns after 2000 ms, or as soon as the token is cancelled.
                                cancelTokenSource.Token.WaitHandle.WaitOne(MONITOR_TASK_UPDATE_RATE_MS);
                            }
                        }
                    }
                    Logger.Instance.LogMessage("DroidFileSystemMonitorCommon:  Ending while loop");
                    // Handlers are removed on the same thread that added them, once the loop has
                    // exited.
                    usbBroadcastReceiver.usbDeviceAdded -= DeviceInsertedEvent;
                    usbBroadcastReceiver.usbDeviceRemoved -= DeviceRemovedEvent;
                    usbBroadcastReceiver.usbPermissionGranted -= DevicePermissionGrantedEvent;
                    permissionGranted -= OnPermissionGranted;
                    Logger.Instance.LogMessage("DroidFileSystemMonitorCommon: Monitor task ending.");
                }, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskCreationOptions.LongRunning, System.Threading.Tasks.TaskScheduler.Default);
        }

        private void DevicePermissionGrantedEvent(UsbDevice usbDevice)
        {
            OnUsbDevicePermissionGranted(usbDevice);
        }

        /// <summary>
        /// Applies a newly granted permission and root URI to every copy of the drive, found by
        /// Name. That is the framework entry, which is then saved to disk, plus the matching
        /// entries in the SD, USB and full drive lists. nativeDrive must be a DroidNativeDrive;
        /// otherwise the cast throws before anything is updated.
        /// </summary>
        public void OnPermissionGranted(INativeDrive nativeDrive, string permissionRoot, Permissions permissions)
        {
            lock (syncLock)
            {
                var droidDrive = (DroidNativeDrive)nativeDrive;

                var driveToUpdate = RetrieveDriveFromList(nativeDrive.Name, storageAccessFrameworkDrives);
                if (driveToUpdate != null)
                {
                    driveToUpdate.Permissions = permissions;
                    driveToUpdate.StorageAccessFrameworkPermissionRoot = permissionRoot;
                    // Only the framework list is saved. The other lists get new objects on each
                    // pass, and those objects copy their values from the framework entry.
                    SaveKnownStorageAccessFrameworkDrives(cancelTokenSource); // Save the drive list.
                }
                driveToUpdate = (DroidNativeDrive)base.RetrieveDriveFromList(nativeDrive.Name, lastAvailableSdCardDrivesList);
                if (driveToUpdate != null)
                {
                    driveToUpdate.Permissions = permissions;
                    driveToUpdate.StorageAccessFrameworkPermissionRoot = permissionRoot;
                }
                driveToUpdate = (DroidNativeDrive)base.RetrieveDriveFromList(nativeDrive.Name, lastAvailableUsbDrivesList);
                if (driveToUpdate != null)
                {
                    driveToUpdate.Permissions = permissions;
                    driveToUpdate.StorageAccessFrameworkPermissionRoot = permissionRoot;
                }
                driveToUpdate = (DroidNativeDrive)base.RetrieveDriveFromList(droidDrive.Name, lastAvailableDriveList);
                if (driveToUpdate != null)
                {
                    driveToUpdate.Permissions = permissions;
                    driveToUpdate.StorageAccessFrameworkPermissionRoot = permissionRoot;
                }
            }
        }

        /// <summary>
        /// Only Removable drives can count as SD cards. If the primary external storage path starts
        /// with the drive root (lowercased, colons removed), the drive is that primary storage and
        /// counts only when Android reports it as removable. For example, root "/storage/emulated"
        /// against "/storage/emulated/0" returns IsExternalStorageRemovable, while any other
        /// removable root returns true.
        /// </summary>
        private bool IsAnSdCard(IDroidNativeDrive nativeDrive)
        {
            var rootPath = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath.ToLower();
            if (nativeDrive.DriveType == EnumDriveType.Removable)
            {
                if (rootPath.StartsWith(nativeDrive.DriveRoot.ToLower().Replace(":", "")))
                {
                    return Android.OS.Environment.IsExternalStorageRemovable;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drives that System.IO reports as Ram are treated as USB drives.
        /// </summary>
        private bool IsAUsbDrive(IDroidNativeDrive nativeDrive)
        {
            return nativeDrive.DriveType == EnumDriveType.Ram;
        }

        /// <summary>
        /// Only Ram and Removable drives are candidates when looking for added drives.
        /// </summary>
        private bool IsRemovableMedia(INativeDrive nativeDrive)
        {
            return nativeDrive.DriveType == EnumDriveType.Ram || nativeDrive.DriveType == EnumDriveType.Removable;
        }

        /// <summary>
        /// Checks each drive from the last pass that is also a known framework drive, runs the
        /// write probe and acts only when Ready changes. Going from true to false raises the SD
        /// removal event for SD cards and the USB removal event for every other type. Going from
        /// false to true raises an added event only for the SdCard and Usb types. Both the live
        /// drive and its framework entry are updated, and the list is saved after each change.
        /// </summary>
        private void DetectStorageAccessFrameworkDrivesReadyState()
        {
            try
            {
                lock (syncLock)
                {
                    // There is nothing to check until a drive list has been recorded.
                    if (lastAvailableDriveList == null)
                    {
                        return;
                    }

                    foreach (var nativeDrive in lastAvailableDriveList)
                    {
                        if (nativeDrive != null)
                        {
                            var droidDrive = (DroidNativeDrive)nativeDrive;
                            if (DriveIsInList(droidDrive, storageAccessFrameworkDrives))
                            {
                                // The probe does disk I/O while syncLock is held, so other users
                                // of the drive lists wait for it to finish.
                                bool ready = PerformStorageAccessFrameworkDriveReadyTest(droidDrive);
                                if (droidDrive.Ready && !ready)
                                {
                                    var drive = RetrieveDriveFromList(droidDrive.Name, storageAccessFrameworkDrives);
                                    if (drive != null)
                                    {
                                        drive.Ready = false;
                                    }
                                    droidDrive.Ready = false;
                                    if (droidDrive.DroidDriveType == DroidDriveType.SdCard)
                                    {
                                        InvokeSdCardRemoved(droidDrive);
                                    }
                                    else
                                    {
                                        InvokeUsbDriveRemoved(droidDrive);
                                    }

                                    SaveKnownStorageAccessFrameworkDrives(cancelTokenSource); // Save the drive list.
                                }
                                else if (ready && !droidDrive.Ready)
                                {
                                    var drive = RetrieveDriveFromList(droidDrive.Name, storageAccessFrameworkDrives);
                                    if (drive != null)
                                    {
                                        drive.Ready = true;
                                    }
                                    droidDrive.Ready = true;
                                    if (droidDrive.DroidDriveType == DroidDriveType.SdCard)
                                    {
                                        InvokeSdCardAdded(droidDrive);
                                    }
                                    else if (droidDrive.DroidDriveType == DroidDriveType.Usb)
                                    {
                                        InvokeUsbDriveAdded(droidDrive);
                                    }

                                    SaveKnownStorageAccessFrameworkDrives(cancelTokenSource); // Save the drive list.
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex);
            }
        }

        /// <summary>
        /// Compares the drives visible now with lastAvailableDriveList by Name, all under syncLock.
        /// Newly seen removable drives are classified and announced, and drives that have vanished
        /// are marked disconnected and announced. The new list then becomes the previous list. Both
        /// the monitor loop and the USB broadcast handlers call this, and the lock makes those runs
        /// take turns.
        /// </summary>
        private void DetectDriveListChanges()
        {
            lock (syncLock)
            {
                try
                {
                    var newList = this.AvailableNativeDrives.ToList<INativeDrive>();
                    if (lastAvailableDriveList == null)
                    {
                        // While no previous list exists, the new list is not stored either, so
                        // this method alone never starts change detection.
                        return;
                    }
                    var oldList = lastAvailableDriveList;

                    // Find any newly added devices and invoke event.
                    var deltaList = from nativeDrive in newList
                                    where IsRemovableMedia(nativeDrive) && !DriveIsInList(nativeDrive, oldList)
                                    select nativeDrive;

                    // Candidates arrive with values copied by AvailableNativeDrives; they are
                    // reset here and filled in again according to their type.
                    foreach (var candidate in deltaList)
                    {
                        var droidDrive = ((DroidNativeDrive)candidate);
                        droidDrive.AccessWithStorageAccessFramework = false;
                        droidDrive.DroidDriveType = DroidDriveType.Unknown;
                        droidDrive.AccessWithStorageAccessFramework = false;
                        droidDrive.Connected = true;
                        // Types are tried in the order SD, then USB, then other. Given the
                        // removable filter, the last branch is reached only by a Removable drive
                        // whose root is a prefix of the primary storage path while that storage is
                        // not removable.
                        if (IsAnSdCard(droidDrive))
                        {
                            droidDrive.DroidDriveType = DroidDriveType.SdCard;
                            droidDrive.AccessWithStorageAccessFramework = true;
                            // A known SD card keeps its saved permissions, ready flag and root. An
                            // SD card not seen before starts with no permissions and not ready,
                            // and joins the framework list, so the next save includes it.
                            if (DriveIsInList(droidDrive, storageAccessFrameworkDrives))
                            {
                                var accessFrameworkDrive = RetrieveDriveFromList(droidDrive.Name, storageAccessFrameworkDrives);
                                droidDrive.Permissions = accessFrameworkDrive.Permissions;
                                droidDrive.Ready = accessFrameworkDrive.Ready;
                                droidDrive.StorageAccessFrameworkPermissionRoot = accessFrameworkDrive.StorageAccessFrameworkPermissionRoot;
                            }
                            else
                            {
                                droidDrive.Permissions = Permissions.None;
                                droidDrive.Ready = false;
                                droidDrive.StorageAccessFrameworkPermissionRoot = "";
                                storageAccessFrameworkDrives.Add(droidDrive);
                            }

                            // Both the generic and the SD-specific added events are raised on
                            // discovery, even when Ready is false.
                            InvokeNativeDriveAdded(droidDrive);
                            InvokeSdCardAdded(droidDrive);
                        }
                        else if (IsAUsbDrive(droidDrive))
                        {
                            droidDrive.DroidDriveType = DroidDriveType.Usb;
                            droidDrive.AccessWithStorageAccessFramework = true;
                            if (DriveIsInList(droidDrive, storageAccessFrameworkDrives))
                            {
                                var accessFrameworkDrive = RetrieveDriveFromList(droidDrive.Name, storageAccessFrameworkDrives);
                                droidDrive.Permissions = accessFrameworkDrive.Permissions;
                                droidDrive.Ready = accessFrameworkDrive.Ready;
                                droidDrive.StorageAccessFrameworkPermissionRoot = accessFrameworkDrive.StorageAccessFrameworkPermissionRoot;
                            }
                            else
                            {
                                droidDrive.Permissions = Permissions.None;
                                droidDrive.Ready = false;
                                droidDrive.StorageAccessFrameworkPermissionRoot = "";
                                storageAccessFrameworkDrives.Add(droidDrive);
                            }

                            InvokeNativeDriveAdded(droidDrive);
                            // candidate is the same object as droidDrive.
                            InvokeUsbDriveAdded(candidate);
                        }
                        else
                        {
                            // Ready is set to true here, but both branches below overwrite it.
                            droidDrive.DroidDriveType = DroidDriveType.Unknown;
                            droidDrive.AccessWithStorageAccessFramework = false;
                            droidDrive.Ready = true;
                            droidDrive.Connected = true;
                            droidDrive.DroidDriveType = DroidDriveType.Unknown;
                            if (DriveIsInList(droidDrive, storageAccessFrameworkDrives))
                            {
                                var accessFrameworkDrive = RetrieveDriveFromList(droidDrive.Name, storageAccessFrameworkDrives);
                                droidDrive.Permissions = accessFrameworkDrive.Permissions;
                                droidDrive.Ready = accessFrameworkDrive.Ready;
                                droidDrive.StorageAccessFrameworkPermissionRoot = accessFrameworkDrive.StorageAccessFrameworkPermissionRoot;
                            }
                            else
                            {
                                // An unknown drive seen for the first time gets read and write
                                // permission, unlike SD and USB drives, and starts not ready. On
                                // the next ready pass the probe returns true for the Unknown type,
                                // so Ready becomes true without any SD or USB event.
                                droidDrive.Permissions = Permissions.Read | Permissions.Write;
                                droidDrive.Ready = false;
                                droidDrive.StorageAccessFrameworkPermissionRoot = "";
                                storageAccessFrameworkDrives.Add(droidDrive);
                            }
                            InvokeNativeDriveAdded(droidDrive);
                        }
                    }

                    // Find any newly removed devices and invoke event.
                    var droppedList = from nativeDrive in oldList
                                      where !DriveIsInList(nativeDrive, newList)
                                      select nativeDrive;

                    // Removed drives are the objects from the previous pass, so setting Connected
                    // to false reaches the instances that earlier callers received. Whether the SD
                    // or the USB removal event fires depends on the lists built by the previous
                    // UpdateDriveLists.
                    foreach (var nativeDrive in droppedList)
                    {
                        var droidDrive = (DroidNativeDrive)nativeDrive;

                        droidDrive.Connected = false;
                        InvokeNativeDriveRemoved(nativeDrive);
                        if (DriveIsInList(nativeDrive, lastAvailableSdCardDrivesList))
                        {
                            InvokeSdCardRemoved(nativeDrive);
                        }
                        else if (DriveIsInList(nativeDrive, lastAvailableUsbDrivesList))
                        {
                            InvokeUsbDriveRemoved(nativeDrive);
                        }
                    }

                    // An exception earlier in the pass skips this step, so the old list stays in
                    // place for the next pass to compare against.
                    UpdateDriveLists(newList);
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogException(ex);
                }
            }
        }

        /// <summary>
        /// The previous-pass list is the one this pass compared, so a drive that appears while the
        /// pass runs is found by the next one. The SD and USB lists hold only those known Storage
        /// Access Framework drives that are currently present.
        /// </summary>
        private void UpdateDriveLists(List<INativeDrive> currentDrives)
        {
            lock (syncLock)
            {
                lastAvailableDriveList = currentDrives;
                lastAvailableSdCardDrivesList.Clear();
                lastAvailableUsbDrivesList.Clear();
                // Iterates the framework list but adds the matching current-pass object, so the SD
                // and USB lists share instances with lastAvailableDriveList. Entries of type
                // Unknown go into neither list.
                foreach (var candidate in storageAccessFrameworkDrives)
                {
                    if (candidate.DroidDriveType == DroidDriveType.SdCard)
                    {
                        INativeDrive nativeDrive = RetrieveDriveFromList(candidate.Name, lastAvailableDriveList);
                        if (nativeDrive != null)
                        {
                            lastAvailableSdCardDrivesList.Add(nativeDrive);
                        }
                    }
                    else if (candidate.DroidDriveType == DroidDriveType.Usb)
                    {
                        INativeDrive nativeDrive = RetrieveDriveFromList(candidate.Name, lastAvailableDriveList);
                        if (nativeDrive != null)
                        {
                            lastAvailableUsbDrivesList.Add(nativeDrive);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides readiness from permissions first and touches the disk only when the drive has
        /// both read and write permission. An Unknown type is always ready. Without read permission
        /// the drive is not ready, and with read but no write it counts as ready without a probe. A
        /// missing root URI or a disconnected drive is not ready. Otherwise the method recreates
        /// the per-process test folder and writes a small file. The drive is ready only if that
        /// file is then found, and both file and folder are deleted afterwards. Any exception is
        /// logged and reported as not ready.
        /// </summary>
        private bool PerformStorageAccessFrameworkDriveReadyTest(IDroidNativeDrive nativeDrive)
        {
            try
            {

                if (nativeDrive.DroidDriveType == DroidDriveType.Unknown)
                {
                    return true;
                }

                if (!nativeDrive.Permissions.HasFlag(Permissions.Read))
                {
                    return false;
                }

                if (!nativeDrive.Permissions.HasFlag(Permissions.Write))
                {
                    return true;
                }

                if (string.IsNullOrEmpty(nativeDrive.StorageAccessFrameworkPermissionRoot) || !nativeDrive.Connected)
                {
                    return false;
                }

                // A folder left over from an earlier probe is removed first, so the create starts
                // from an empty folder.
                if (nativeDrive.DirectoryExists(nativeStorageTestFolder))
                {
                    nativeDrive.DeleteDirectory(nativeStorageTestFolder);
                }

                nativeDrive.CreateDirectory(nativeStorageTestFolder);
                var filename = nativeStorageTestFolder + "test.jpg";
                if (nativeDrive.DirectoryExists(nativeStorageTestFolder))
                {
                    using (var stream = nativeDrive.CreateFile(filename))
                    {
                        // The file holds only the test folder path in UTF-8; the probe checks just
                        // that the file exists.
                        byte[] b = Encoding.UTF8.GetBytes(nativeStorageTestFolder);
                        stream.Write(b, 0, b.Length);
                    }

                    if (nativeDrive.FileExists(filename))
                    {
                        nativeDrive.DeleteFile(filename);
                        nativeDrive.DeleteDirectory(nativeStorageTestFolder);
                        return true;
                    }
                    else
                    {
                        nativeDrive.DeleteDirectory(nativeStorageTestFolder);
                        return false;
                    }
                }
                else
                {
                    // If the folder could not be created, the drive is treated as gone, and
                    // Connected is cleared on this drive and on its framework entry.
                    nativeDrive.Connected = false;
                    var driveFromList = RetrieveDriveFromList(nativeDrive.Name, storageAccessFrameworkDrives);
                    if (driveFromList != null)
                    {
                        driveFromList.Connected = false;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex);
            }
            return false;
        }

        /// <summary>
        /// USB attach and USB detach both trigger the same immediate rescan; the device argument is
        /// not used.
        /// </summary>
        private void DeviceInsertedEvent(UsbDevice usbDevice)
        {
            HandleDeviceInsertedOrRemovedEvent();
        }

        private void DeviceRemovedEvent(UsbDevice usbDevice)
        {
            HandleDeviceInsertedOrRemovedEvent();
        }

        private void HandleDeviceInsertedOrRemovedEvent()
        {
            // Runs a comparison pass on a pool thread right away instead of waiting up to 2000 ms
            // for the loop. syncLock keeps this pass from overlapping the loop's own pass. If the
            // token is already cancelled, the task does not run.
            System.Threading.Tasks.Task.Factory.StartNew(DetectDriveListChanges, cancelTokenSource.Token);
        }

        /// <summary>
        /// Serializes the framework list under syncLock and blocks until a worker task has replaced
        /// the file. As a result, the saved JSON matches the list at the moment of the call, and
        /// two saves never write at the same time. Callers on the monitor thread already hold
        /// syncLock, which is reentrant.
        /// </summary>
        protected void SaveKnownStorageAccessFrameworkDrives(System.Threading.CancellationTokenSource tokenSource)
        {
            string listData = null;
            lock (syncLock)
            {
                listData = JsonConvert.SerializeObject(storageAccessFrameworkDrives);
                if (string.IsNullOrEmpty(listData))
                {
                    listData = "{}";
                }

                // The JSON is passed in as the task state. If tokenSource is already cancelled,
                // the task never runs, Wait throws, and nothing is written.
                System.Threading.Tasks.Task.Factory.StartNew((object jsonPassedIn) =>
                {
                    try
                    {
                        var json = (string)jsonPassedIn;
                        // Save this file in the isolated storage.
                        isolatedAppStorage.CreateDirectory(ISOLATED_STORAGE_AV_FOLDER);
                        // The old file is deleted before CreateFile, not overwritten in place.
                        if (isolatedAppStorage.FileExists(ISOLATED_STORAGE_KNOWN_SAF_DRIVES_URL))
                        {
                            isolatedAppStorage.DeleteFile(ISOLATED_STORAGE_KNOWN_SAF_DRIVES_URL);
                        }
                        using (var stream = isolatedAppStorage.CreateFile(ISOLATED_STORAGE_KNOWN_SAF_DRIVES_URL))
                        {
                            if (stream != null)
                            {
                                byte[] b = Encoding.UTF8.GetBytes(json);
                                stream.Write(b, 0, b.Length);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogException(ex);
                    }

                }, listData, tokenSource.Token).Wait(); // NOTE: This ensures all writing to this file is synchronized.
            }
        }

        /// <summary>
        /// Reads the saved JSON on a worker task and waits for it with the monitor token; a
        /// cancelled wait or a read error is logged and leaves the list unchanged. Each saved drive
        /// whose Name is not yet known is added. Its saved permissions and root are kept only when
        /// GetRoot resolves the root to an existing writable directory; otherwise both are cleared.
        /// For example, a drive saved with an empty root always loses its permissions.
        /// </summary>
        protected void LoadKnownStorageAccessFrameworkDrives()
        {
            // The lambda returns a Task<string>, so StartNew produces a nested task and the text
            // is read as task.Result.Result.
            var task = System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    if (isolatedAppStorage.FileExists(ISOLATED_STORAGE_KNOWN_SAF_DRIVES_URL))
                    {
                        using (var stream = isolatedAppStorage.OpenFile(ISOLATED_STORAGE_KNOWN_SAF_DRIVES_URL, IsolatedStorage.EnumFileMode.Open))
                        {
                            using (var streamReader = new System.IO.StreamReader(stream))
                            {
                                return System.Threading.Tasks.Task.FromResult(streamReader.ReadToEnd());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogException(ex);
                }
                // A missing file and a read error both come back as an empty string, which skips
                // deserialization.
                return System.Threading.Tasks.Task.FromResult("");
            }, cancelTokenSource.Token);

            try
            {
                task.Wait(cancelTokenSource.Token);
                var jsonStorageAccessFrameworkDrives = task.Result.Result;
                if (!string.IsNullOrEmpty(jsonStorageAccessFrameworkDrives))
                {
                    // The file is expected to hold a JSON array of DroidNativeDrive objects. Text
                    // that does not deserialize into a list throws, and the catch below logs it.
                    var list = JsonConvert.DeserializeObject<IList<DroidNativeDrive>>(jsonStorageAccessFrameworkDrives);
                    if (list != null && list.Count > 0)
                    {
                        lock (syncLock)
                        {
                            foreach (var drive in list)
                            {
                                if (!DriveIsInList(drive, storageAccessFrameworkDrives))
                                {
                                    // Permissions should be cleared as we don't yet have any with this StorageAccessFramework drive.
                                    var permissionCanBeRetained = true;
                                    try
                                    {
                                        // GetRoot needs the context, which StartMonitoring sets
                                        // before the monitor task calls this method. An exception
                                        // while resolving the URI is logged and treated like a
                                        // null root, so the permissions are cleared.
                                        if (GetRoot(drive) != null)
                                        {
                                            permissionCanBeRetained = false;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Instance.LogException(ex);
                                    }

                                    if (permissionCanBeRetained)
                                    {
                                        drive.Permissions = Permissions.None;
                                        drive.StorageAccessFrameworkPermissionRoot = "";
                                    }

                                    storageAccessFrameworkDrives.Add(drive);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex);
            }
        }

        /// <summary>
        /// Checks null first, before any call on the DocumentFile.
        /// </summary>
        private bool IsDirectoryWriteReady(DocumentFile dir)
        {
            return dir != null && dir.IsDirectory && dir.CanWrite() && dir.Exists();
        }

        /// <summary>
        /// Turns the stored root string into a tree DocumentFile. Returns null for an empty root,
        /// or for a directory that is missing, is not a directory or is not writable.
        /// </summary>
        private DocumentFile GetRoot(IDroidNativeDrive droidNativeDrive)
        {
            if (droidNativeDrive.StorageAccessFrameworkPermissionRoot == "")
            {
                return null;
            }

            Android.Net.Uri uri = Android.Net.Uri.Parse(droidNativeDrive.StorageAccessFrameworkPermissionRoot);
            var results = DocumentFile.FromTreeUri(this.context, uri);
            if (!IsDirectoryWriteReady(results))
            {
                return null;
            }
            return results;
        }

        /// <summary>
        /// Compares Name using ordinal, case-sensitive string equality, as RetrieveDriveFromList
        /// does.
        /// </summary>
        protected bool DriveIsInList(DroidNativeDrive nativeDrive, IList<DroidNativeDrive> nativeDrives)
        {
            lock (syncLock)
            {
                return nativeDrives.Any(candidate => candidate.Name.Equals(nativeDrive.Name));
            }
        }

        /// <summary>
        /// Returns the first entry with that Name, or null when there is none.
        /// </summary>
        protected IDroidNativeDrive RetrieveDriveFromList(string name, IList<DroidNativeDrive> nativeDrives)
        {
            lock (syncLock)
            {
                return nativeDrives.FirstOrDefault(candidate => candidate.Name.Equals(name));
            }
        }
    }
}
