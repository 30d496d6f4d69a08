/*
 * Tracks supported USB serial devices by device name, creating an AvSerialPort for each one the
 * app may use and raising serialPortAdded and serialPortRemoved. The constructor scans the
 * attached devices first and then hooks the broadcast receiver's attach and detach events. A
 * device without permission is parked in a pending map while a permission request goes out, and
 * the grant handler completes the add. Locking on the serialDevices dictionary serializes the
 * handlers and also guards the pending map. Dispose closes each tracked port and unhooks the
 * receiver.
 */
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using com.ixberel.lib.core.Droid;
using com.ixberel.portable.serial;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace com.ixberel.portable.serial
{
  /// <summary>
  /// Key hashes the decimal digits of both IDs joined into one string: VendorId 12 and ProductId 34
  /// give "1234".GetHashCode().
  /// </summary>
  public class ConcreteDevice
  {
    public ConcreteDevice(int vendorId, int productId)
    {
      this.VendorId = vendorId;
      this.ProductId = productId;
      this.Key = (vendorId.ToString() + productId.ToString()).GetHashCode();
    }

    public int VendorId { get; }

    public int ProductId { get; }

    public int Key { get; }
  }

  public class AvSerialPortManager : IAvSerialPortManager, IDisposable
  {
    /// <summary>
    /// Keyed by UsbDevice.DeviceName; it is also the lock object for the handlers, and that lock
    /// covers usbDevicesAwaitingPermission, a plain Dictionary.
    /// </summary>
    private readonly IDictionary<string, IAvSerialPort> serialDevices;
    private readonly UsbBroadcastReceiver usbBroadcastReceiver;
    private readonly Dictionary<string, UsbDevice> usbDevicesAwaitingPermission;
    private readonly UsbManager usbManager;

    public AvSerialPortManager()
    {
      this.serialDevices = new ConcurrentDictionary<string, IAvSerialPort>();
      this.usbDevicesAwaitingPermission = new Dictionary<string, UsbDevice>();
      this.usbManager = (UsbManager) Application.Context.GetSystemService("usb");
      this.usbBroadcastReceiver = new UsbBroadcastReceiver();
      // The permission handler is attached and the receiver registered before the scan below,
      // which may send permission requests.
      this.usbBroadcastReceiver.usbPermissionGranted += new UsbDevicePermissionGranted(this.DevicePermissionGrantedEvent);
      Application.Context.RegisterReceiver(this.usbBroadcastReceiver, this.usbBroadcastReceiver.Filter);
      // Devices attached before construction take the same path as devices attached later.
      foreach (UsbDevice device in (IEnumerable<UsbDevice>) this.usbManager.DeviceList.Values)
        this.DeviceInsertedEvent(device);
      this.usbBroadcastReceiver.usbDeviceAdded += new UsbDeviceAdded(this.DeviceInsertedEvent);
      this.usbBroadcastReceiver.usbDeviceRemoved += new UsbDeviceRemoved(this.DeviceRemovedEvent);
    }

    public event SerialPortAdded serialPortAdded;

    public event SerialPortRemoved serialPortRemoved;

    public IEnumerable<IAvSerialPort> AvailableSerialPorts => this.serialDevices.Values;

    /// <summary>
    /// Returns null when no port has that name.
    /// </summary>
    public IAvSerialPort GetPort(string portName)
    {
      lock (this.serialDevices)
      {
        IAvSerialPort result = null;
        this.serialDevices.TryGetValue(portName, out result);
        return result;
      }
    }

    public void Dispose()
    {
      lock (this.serialDevices)
      {
        foreach (IAvSerialPort avSerialPort in (IEnumerable<IAvSerialPort>) this.serialDevices.Values)
          avSerialPort.Close();
        this.serialDevices.Clear();
      }
      this.usbDevicesAwaitingPermission.Clear();
      Application.Context.UnregisterReceiver(this.usbBroadcastReceiver);
      this.usbBroadcastReceiver.usbDeviceAdded -= new UsbDeviceAdded(this.DeviceInsertedEvent);
      this.usbBroadcastReceiver.usbDeviceRemoved -= new UsbDeviceRemoved(this.DeviceRemovedEvent);
      this.usbBroadcastReceiver.usbPermissionGranted -= new UsbDevicePermissionGranted(this.DevicePermissionGrantedEvent);
    }

    private void DeviceInsertedEvent(UsbDevice usbDevice)
    {
      if (!this.IsSupportedSerialDevice(usbDevice))
        return;
      lock (this.serialDevices)
      {
        // A device that already has a port is ignored, so a repeated attach event for the same
        // name creates nothing new.
        if (this.serialDevices.ContainsKey(usbDevice.DeviceName))
          return;
        try
        {
          if (this.usbManager.HasPermission(usbDevice))
          {
            this.ConditionallyAddNewSerialPort(usbDevice);
          }
          else
          {
            UsbDevice usbDevice1 = null;
            // Only the first attach of a device without permission logs it and sends a request.
            // Later attaches while it is pending do nothing until DevicePermissionGrantedEvent
            // removes it from the pending map.
            if (!this.usbDevicesAwaitingPermission.TryGetValue(usbDevice.DeviceName, out usbDevice1))
            {
              Logger.Instance.LogMessage("Device inserted: " + usbDevice.DeviceName);
              this.usbDevicesAwaitingPermission.Add(usbDevice.DeviceName, usbDevice);
              PendingIntent broadcast = PendingIntent.GetBroadcast(Application.Context, 0, new Intent("com.android.example.USB_PERMISSION"), 0);
              this.usbManager.RequestPermission(usbDevice, broadcast);
            }
          }
        }
        catch (Exception ex)
        {
          Logger.Instance.LogException(ex);
        }
      }
    }

    /// <summary>
    /// Called only while the serialDevices lock is held. The port is not opened here, and it is
    /// stored under its device name before serialPortAdded fires, so a handler on the same thread
    /// can find it with GetPort.
    /// </summary>
    private void ConditionallyAddNewSerialPort(UsbDevice usbDevice)
    {
      if (this.serialDevices.ContainsKey(usbDevice.DeviceName))
        return;
      Logger.Instance.LogMessage("Adding New Serial Port: " + usbDevice.DeviceName);
      AvSerialPort avSerialPort = new AvSerialPort(usbDevice);
      this.serialDevices.Add(avSerialPort.Name, avSerialPort);
      SerialPortAdded serialPortAdded = this.serialPortAdded;
      if (serialPortAdded == null)
        return;
      serialPortAdded(avSerialPort);
    }

    private void DeviceRemovedEvent(UsbDevice usbDevice)
    {
      if (!this.IsSupportedSerialDevice(usbDevice))
        return;
      lock (this.serialDevices)
      {
        IAvSerialPort avSerialPort = null;
        if (!this.serialDevices.TryGetValue(usbDevice.DeviceName, out avSerialPort))
          return;
        Logger.Instance.LogMessage("Removing device: " + usbDevice.DeviceName);
        // Handlers run before the entry is removed, so they can still look the port up by name.
        SerialPortRemoved serialPortRemoved = this.serialPortRemoved;
        if (serialPortRemoved != null)
          serialPortRemoved(avSerialPort);
        this.serialDevices.Remove(usbDevice.DeviceName);
      }
    }

    /// <summary>
    /// Acts only on devices in the pending map, so a grant for a device that was never requested
    /// here, or was already handled, is ignored.
    /// </summary>
    private void DevicePermissionGrantedEvent(UsbDevice usbDevice)
    {
      lock (this.serialDevices)
      {
        UsbDevice usbDevice1 = null;
        if (!this.usbDevicesAwaitingPermission.TryGetValue(usbDevice.DeviceName, out usbDevice1))
          return;
        this.usbDevicesAwaitingPermission.Remove(usbDevice.DeviceName);
        this.ConditionallyAddNewSerialPort(usbDevice);
      }
    }

    private bool IsSupportedSerialDevice(UsbDevice usbDevice) => SerialDeviceIds.IsDeviceSupported(usbDevice);
  }
}
