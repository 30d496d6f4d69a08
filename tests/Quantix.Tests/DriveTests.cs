/*
 * Tests the native file-system monitor against a real mount: a tmpfs mounted on a temp folder is
 * reported as a USB drive. The monitor's add and remove events become strings in a blocking queue,
 * which the test reads in order. Granting the drive a document tree through the monitor writes it,
 * with its permissions, into the drive list in isolated storage. The grant then brings a second
 * added event in which the drive is ready. Run starts mount and umount and fails the test with
 * their error output; it needs root, and the internal-storage fixture uses it as well.
 */
using Android.App;
using com.ixberel.lib.core.Droid;
using com.ixberel.portable.application.framework;
using IIsolatedAppStorage = com.ixberel.portable.IsolatedStorage.IIsolatedAppStorage;
using EnumFileMode = com.ixberel.portable.IsolatedStorage.EnumFileMode;
using com.ixberel.portable.storage.native;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Quantix.Tests
{
    public class DriveTests
    {
        /// <summary>
        /// This is the isolated-storage file where the monitor keeps granted drives as a JSON list
        /// of DroidNativeDrive.
        /// </summary>
        private const string SAF_DRIVE_LIST = "/AV/SAFDriveList.txt";

        [Fact]
        public void AUsbDriveComingAndGoingIsReportedAndItsGrantIsSaved()
        {
            var storage = Composition.Container.GetInstance<IIsolatedAppStorage>();
            // Removing any list left from an earlier run makes the single entry found below come
            // from this run.
            if (storage.FileExists(SAF_DRIVE_LIST))
            {
                storage.DeleteFile(SAF_DRIVE_LIST);
            }
            // The container builds the monitor once a document manager is exported; it takes
            // none here, which it only keeps.
            var monitor = new BoomNativeFileSystemMonitor(null, storage);
            var mountPoint = Directory.CreateTempSubdirectory("quantix-usb-").FullName;
            var events = new BlockingCollection<string>();
            IDroidNativeDrive added = null;
            // Each handler ignores every drive but this mount point. The added event includes
            // Ready, so the event before the grant and the one after it can be told apart.
            monitor.usbDriveAdded += drive => { if (drive.Name == mountPoint) { added = (IDroidNativeDrive)drive; events.Add("added " + added.Ready); } };
            monitor.usbDriveRemoved += drive => { if (drive.Name == mountPoint) events.Add("removed"); };
            // An SD-card event for this mount would queue "sd card" and fail the next equality
            // check, so the check also shows the drive is classed as USB.
            monitor.sdCardAdded += drive => { if (drive.Name == mountPoint) events.Add("sd card"); };
            // The handlers are attached before monitoring starts, so the first event for the mount
            // cannot come before they are in place.
            monitor.StartMonitoring(Application.Context, new UsbBroadcastReceiver());
            try
            {
                // On Android a USB drive shows as a RAM drive; a tmpfs mount does here.
                Run("mount", "-t tmpfs quantix-usb " + mountPoint);
                // Before any grant, the drive is added but not yet ready.
                Assert.Equal("added False", Next(events));
                var drive = added;
                Assert.Equal(DroidDriveType.Usb, drive.DroidDriveType);

                // The user grants the drive's document tree, as the app then reports it.
                var tree = new Uri(mountPoint).AbsoluteUri;
                // The tree is the mount folder's file URI, granted for both read and write.
                monitor.InvokePermissionGranted(drive, tree, Permissions.Read | Permissions.Write);
                List<DroidNativeDrive> saved;
                using (var reader = new StreamReader(storage.OpenFile(SAF_DRIVE_LIST, EnumFileMode.Open)))
                {
                    saved = JsonConvert.DeserializeObject<List<DroidNativeDrive>>(reader.ReadToEnd());
                }
                var savedDrive = saved.Single(d => d.Name == mountPoint);
                Assert.Equal(Permissions.Read | Permissions.Write, savedDrive.Permissions);
                Assert.Equal(tree, savedDrive.StorageAccessFrameworkPermissionRoot);
                Assert.Equal(DroidDriveType.Usb, savedDrive.DroidDriveType);

                // With the grant the write test passes through the tree, and the drive is ready.
                Assert.Equal("added True", Next(events));
                // The write test that makes the drive ready leaves no file behind on it.
                Assert.Empty(Directory.EnumerateFileSystemEntries(mountPoint));

                Run("umount", mountPoint);
                Assert.Equal("removed", Next(events));
            }
            finally
            {
                // Cleanup also runs after a failed assertion. Its umount result is not checked
                // because the drive may already be unmounted, and Directory.Delete needs the
                // folder to be empty by then.
                monitor.StopMonitoring();
                Process.Start("umount", mountPoint).WaitForExit();
                Directory.Delete(mountPoint);
            }
        }

        private static string Next(BlockingCollection<string> events)
        {
            // The test waits up to 30 s for the next event, and the message explains the failure
            // if none came.
            Assert.True(events.TryTake(out var next, TimeSpan.FromSeconds(30)), "No drive event came.");
            return next;
        }

        internal static void Run(string command, string arguments)
        {
            // Only standard error is redirected, and it is read to the end before WaitForExit, so
            // a full pipe cannot stall the child.
            var process = Process.Start(new ProcessStartInfo(command, arguments) { RedirectStandardError = true });
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit fails the test and shows the command, its arguments and what it
            // wrote to standard error.
            Assert.True(process.ExitCode == 0, command + " " + arguments + " failed (the drive test mounts a tmpfs, which needs root): " + error);
        }
    }
}
