/*
 * Turns USB broadcasts into three events. The constructor builds a filter for attach, detach and
 * the permission action, and the owner registers the receiver with Filter. OnReceive records the
 * context, reads the device extra and picks a branch by action. Attach and detach log the device
 * and wait three seconds before raising their event, while the permission action raises its event
 * only when permission was granted.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using com.ixberel.portable;

namespace com.ixberel.lib.core.Droid
{
    public delegate void UsbDeviceAdded(UsbDevice usbDevice);
    public delegate void UsbDevicePermissionGranted(UsbDevice usbDevice);
    public delegate void UsbDeviceRemoved(UsbDevice usbDevice);

    /// <summary>
    /// This should be stored inside an Activity.
    /// Just call <see cref="Android.Content.Context.RegisterReceiver(BroadcastReceiver, IntentFilter)"/> using this class <see cref="Filter"/> value.
    /// </summary>
    public class UsbBroadcastReceiver : BroadcastReceiver
    {
        readonly IntentFilter filter;

        /// <summary>
        /// Only broadcasts carrying exactly this action string reach the permission branch, since
        /// both the filter and OnReceive match on it.
        /// </summary>
        public const string USB_PERMISSION = "com.android.example.USB_PERMISSION";

        public UsbBroadcastReceiver()
        {
            filter = new IntentFilter();
            filter.AddAction(UsbManager.ActionUsbDeviceAttached);
            filter.AddAction(UsbManager.ActionUsbDeviceDetached);
            filter.AddAction(USB_PERMISSION);
        }

        public event UsbDeviceAdded usbDeviceAdded;
        public event UsbDeviceRemoved usbDeviceRemoved;
        public event UsbDevicePermissionGranted usbPermissionGranted;

        public IntentFilter Filter
        {
            get
            {
                return filter;
            }
        }
        /// <summary>
        /// Overwritten on every broadcast, so it holds the context of the most recent one.
        /// </summary>
        public Context ReceivedContext { get; private set; }

        public override void OnReceive(Context context, Intent intent)
        {
            ReceivedContext = context;
            UsbDevice usbDevice = (UsbDevice)intent.GetParcelableExtra(UsbManager.ExtraDevice);
            if (intent.Action.Equals(UsbManager.ActionUsbDeviceAttached))
            {
                Logger.Instance.LogMessage("ACTION: USB Device Attached. " + usbDevice.DeviceName + " " + usbDevice.ProductName);
                // Wait blocks the thread running OnReceive for the full three seconds before
                // subscribers run.
                Task.Delay(3000).Wait();
                usbDeviceAdded?.Invoke(usbDevice);
            }
            else if (intent.Action.Equals(UsbManager.ActionUsbDeviceDetached))
            {
                Logger.Instance.LogMessage("ACTION: USB Device Detached. " + usbDevice.DeviceName + " " + usbDevice.ProductName);
                Task.Delay(3000).Wait();
                usbDeviceRemoved?.Invoke(usbDevice);
            }
            else if (intent.Action.Equals(USB_PERMISSION)
                         && intent.GetBooleanExtra(UsbManager.ExtraPermissionGranted, false))
            {
                // A missing granted extra defaults to false, so a denied request raises nothing.
                usbPermissionGranted?.Invoke(usbDevice);
            }
        }
    }
}
