/*
 * Defines how the rest of the program learns about drives: it can query the current drive lists,
 * or it can subscribe to events raised when native, USB or SD card drives appear or disappear, or
 * when a permission is granted on a path. NativeFileSystemPclBase supplies the events, the Invoke
 * methods that raise them, and a default Permissions value. Platform code is expected to track
 * drive changes and call the matching Invoke method, so subscribers are decoupled from how
 * detection happens; the drive lists themselves stay abstract for subclasses to fill.
 */
using System.Collections.Generic;

namespace com.ixberel.portable.storage.native
{
    public delegate void OnNativeDriveAdded(INativeDrive nativeDrive);
    public delegate void OnNativeDriveRemoved(INativeDrive nativeDrive);
    public delegate void OnUsbDriveAdded(INativeDrive nativeDrive);
    public delegate void OnUsbDriveRemoved(INativeDrive nativeDrive);
    public delegate void OnSdCardAdded(INativeDrive nativeDrive);
    public delegate void OnSdCardRemoved(INativeDrive nativeDrive);
    /// <summary>
    /// Carries the drive, the path the grant applies to, and the flags that were granted, so one
    /// handler can serve several paths.
    /// </summary>
    public delegate void OnPermissionGranted(INativeDrive nativeDrive, string path, Permissions permissions);

    public interface INativeFileSystem
    { 
        event OnNativeDriveAdded nativeDriveAdded;
        event OnNativeDriveRemoved nativeDriveRemoved;
        event OnUsbDriveAdded usbDriveAdded;
        event OnUsbDriveRemoved usbDriveRemoved;
        event OnSdCardAdded sdCardAdded;
        event OnSdCardRemoved sdCardRemoved;
        event OnPermissionGranted permissionGranted;

        /// <summary>
        /// Typed as IEnumerable, unlike the other lists, so it may be lazily computed and need not
        /// support indexing or Count.
        /// </summary>
        IEnumerable<INativeDrive> AvailableNativeDrives { get; }
        IReadOnlyList<INativeDrive> AvailableSdCardDrives { get; }
        IReadOnlyList<INativeDrive> AvailableUsbDrives { get; }
        /// <summary>
        /// Holds names only, not drive objects, so an SD card can be recognised by name before or
        /// after it is mounted.
        /// </summary>
        IReadOnlyList<string> KnownSdcardDriveNames { get; }

        void InvokeNativeDriveAdded(INativeDrive nativeDrive);
        void InvokeNativeDriveRemoved(INativeDrive nativeDrive);
        void InvokeUsbDriveAdded(INativeDrive nativeDrive);
        void InvokeUsbDriveRemoved(INativeDrive nativeDrive);
        void InvokeSdCardAdded(INativeDrive nativeDrive);
        void InvokeSdCardRemoved(INativeDrive nativeDrive);
        void InvokePermissionGranted(INativeDrive nativeDrive, string path, Permissions permissions);
    }

    public abstract class NativeFileSystemPclBase : INativeFileSystem
    {
        public event OnNativeDriveAdded nativeDriveAdded;
        public event OnNativeDriveRemoved nativeDriveRemoved;
        public event OnUsbDriveAdded usbDriveAdded;
        public event OnUsbDriveRemoved usbDriveRemoved;
        public event OnSdCardAdded sdCardAdded;
        public event OnSdCardRemoved sdCardRemoved;
        public event OnPermissionGranted permissionGranted;

        /// <summary>
        /// Defaults to both flags combined, Write | Read, which gives the value 3.
        /// </summary>
        public Permissions Permissions { get; set; } = 
                            Permissions.Write | Permissions.Read;

        public abstract IEnumerable<INativeDrive> AvailableNativeDrives { get; }
        public abstract IReadOnlyList<INativeDrive> AvailableSdCardDrives { get; }
        public abstract IReadOnlyList<INativeDrive> AvailableUsbDrives { get; }
        public abstract IReadOnlyList<string> KnownSdcardDriveNames { get; }

        /// <summary>
        /// The null-conditional invoke makes raising an event with no subscribers a no-op rather
        /// than a NullReferenceException; every Invoke method below follows this pattern.
        /// </summary>
        public void InvokeNativeDriveAdded(INativeDrive nativeDrive)
        {
            nativeDriveAdded?.Invoke(nativeDrive);
        }

        public void InvokeNativeDriveRemoved(INativeDrive nativeDrive)
        {
            nativeDriveRemoved?.Invoke(nativeDrive);
        }

        public void InvokeUsbDriveAdded(INativeDrive nativeDrive)
        {
            usbDriveAdded?.Invoke(nativeDrive);
        }

        public void InvokeUsbDriveRemoved(INativeDrive nativeDrive)
        {
            usbDriveRemoved?.Invoke(nativeDrive);
        }

        public void InvokeSdCardAdded(INativeDrive nativeDrive)
        {
            sdCardAdded?.Invoke(nativeDrive);
        }

        public void InvokeSdCardRemoved(INativeDrive nativeDrive)
        {
            sdCardRemoved?.Invoke(nativeDrive);
        }

        /// <summary>
        /// Forwards all three arguments unchanged, so the subscriber sees exactly what the platform
        /// layer reported.
        /// </summary>
        public void InvokePermissionGranted(INativeDrive nativeDrive, string path, Permissions permissions)
        {
            permissionGranted?.Invoke(nativeDrive, path, permissions);
        }
    }
}
