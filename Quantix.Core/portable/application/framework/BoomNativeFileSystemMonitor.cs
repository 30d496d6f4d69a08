/*
 * Plugs the document manager and isolated storage into DroidFileSystemMonitorCommon unchanged, and
 * silences the USB permission callback.
 */
using Android.Hardware.Usb;
using com.ixberel.portable.CouchbaseLite;
using com.ixberel.portable.IsolatedStorage;

namespace com.ixberel.portable.application.framework
{
	public class BoomNativeFileSystemMonitor : DroidFileSystemMonitorCommon
	{
        public BoomNativeFileSystemMonitor(IDocumentManager documentManager, IIsolatedAppStorage isolatedAppStorage) : base(documentManager, isolatedAppStorage)
		{

		}
		/// <summary>
		/// Because base is not called, any base handling of a granted USB permission is skipped for
		/// this monitor.
		/// </summary>
		protected override void OnUsbDevicePermissionGranted(UsbDevice usbDevice)
		{
		}
    }
}
