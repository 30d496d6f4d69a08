using com.ixberel.portable.storage.native;

namespace com.ixberel.portable.application.framework
{
    /// <summary>
    /// A drive as the Android monitor keeps it: whether it is plugged in and has passed the write
    /// test, what kind of drive it is, and the Storage Access Framework tree it is reached through.
    /// </summary>
    public interface IDroidNativeDrive : INativeDrive
    {
        new bool Ready { get; set; }

        bool Connected { get; set; }

        DroidDriveType DroidDriveType { get; }

        bool AccessWithStorageAccessFramework { get; }

        /// <summary>
        /// The tree URI the user granted; empty until permission is granted.
        /// </summary>
        string StorageAccessFrameworkPermissionRoot { get; set; }
    }
}
