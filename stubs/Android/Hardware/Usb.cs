// Stand-in for Mono.Android: Android.Hardware.Usb. The attached devices are those the setting
// QUANTIX_USB_DEVICES lists, as "vendor:product@host:port" entries (hexadecimal ids, ';' between
// entries); a change of the setting attaches or detaches devices and broadcasts it. The user's answer to
// a permission request comes from QUANTIX_USB_PERMISSION ("granted" or "denied"); with no setting nobody
// answers. A device is an FTDI-like serial adapter with one interface and a bulk IN and a bulk OUT
// endpoint: its bulk data travels over a TCP connection to host:port, made when the device is opened, and
// each IN packet starts with the two FTDI status bytes. Control transfers are accepted and do nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Hardware.Usb
{
	public enum UsbAddressing
	{
		Out = 0,
		In = 128
	}

	public sealed class UsbManager : Java.Lang.Object
	{
		public const string ActionUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
		public const string ActionUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
		public const string ExtraDevice = "device";
		public const string ExtraPermissionGranted = "permission";
		private const int SETTING_POLL_MS = 250;

		internal static readonly UsbManager Instance = new UsbManager();
		private readonly Dictionary<string, UsbDevice> attached = new Dictionary<string, UsbDevice>();
		private readonly HashSet<UsbDevice> permitted = new HashSet<UsbDevice>();
		private int lastDeviceNumber = 1;

		/// <summary>
		/// Devices listed at start are attached already, without a broadcast.
		/// </summary>
		private UsbManager()
		{
			Scan(false);
			new Thread(() =>
			{
				while (true)
				{
					Thread.Sleep(SETTING_POLL_MS);
					Scan(true);
				}
			}) { IsBackground = true, Name = "USB" }.Start();
		}

		public IDictionary<string, UsbDevice> DeviceList
		{
			get { lock (attached) return attached.Values.ToDictionary(device => device.DeviceName); }
		}

		public bool HasPermission(UsbDevice device)
		{
			lock (permitted) return permitted.Contains(device);
		}

		public void RequestPermission(UsbDevice device, PendingIntent pendingIntent)
		{
			var answer = StandIn.Setting("QUANTIX_USB_PERMISSION");
			if (answer != "granted" && answer != "denied")
			{
				return;
			}
			if (answer == "granted")
			{
				lock (permitted) permitted.Add(device);
			}
			Context.SendBroadcast(new Intent(pendingIntent.Intent.Action).PutExtra(ExtraDevice, device).PutExtra(ExtraPermissionGranted, answer == "granted"));
		}

		/// <summary>
		/// Connects to the device's TCP peer; null when it cannot be reached.
		/// </summary>
		public UsbDeviceConnection OpenDevice(UsbDevice device)
		{
			if (!HasPermission(device))
			{
				throw new UnauthorizedAccessException("No permission for USB device " + device.DeviceName);
			}
			try
			{
				return new UsbDeviceConnection(device);
			}
			catch (SocketException)
			{
				return null;
			}
		}

		private void Scan(bool broadcast)
		{
			var entries = (StandIn.Setting("QUANTIX_USB_DEVICES") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			lock (attached)
			{
				foreach (var entry in entries.Where(entry => !attached.ContainsKey(entry)))
				{
					var device = UsbDevice.Parse(entry, "/dev/bus/usb/001/" + (++lastDeviceNumber).ToString("D3"));
					if (device == null)
					{
						continue;
					}
					attached[entry] = device;
					if (broadcast)
					{
						Context.SendBroadcast(new Intent(ActionUsbDeviceAttached).PutExtra(ExtraDevice, device));
					}
				}
				foreach (var entry in attached.Keys.Except(entries).ToList())
				{
					var device = attached[entry];
					attached.Remove(entry);
					device.Detached = true;
					if (broadcast)
					{
						Context.SendBroadcast(new Intent(ActionUsbDeviceDetached).PutExtra(ExtraDevice, device));
					}
				}
			}
		}
	}

	public sealed class UsbDevice : Java.Lang.Object, IParcelable
	{
		private readonly UsbInterface usbInterface = new UsbInterface();

		private UsbDevice(string deviceName, int vendorId, int productId, string host, int port)
		{
			DeviceName = deviceName;
			VendorId = vendorId;
			ProductId = productId;
			Host = host;
			Port = port;
		}

		public string DeviceName { get; }

		public string ProductName
		{
			get { return "USB serial adapter"; }
		}

		public int VendorId { get; }

		public int ProductId { get; }

		internal string Host { get; }

		internal int Port { get; }

		internal volatile bool Detached;

		public UsbInterface GetInterface(int index)
		{
			return index == 0 ? usbInterface : null;
		}

		/// <summary>
		/// "0403:6001@127.0.0.1:5555"; null, with a log line, for anything else.
		/// </summary>
		internal static UsbDevice Parse(string entry, string deviceName)
		{
			var parts = entry.Split('@', ':');
			if (parts.Length == 4 && int.TryParse(parts[0], NumberStyles.HexNumber, null, out var vendorId) &&
				int.TryParse(parts[1], NumberStyles.HexNumber, null, out var productId) && int.TryParse(parts[3], out var port))
			{
				return new UsbDevice(deviceName, vendorId, productId, parts[2], port);
			}
			Android.Util.Log.Debug("UsbManager", "QUANTIX_USB_DEVICES entry not understood: " + entry);
			return null;
		}
	}

	public sealed class UsbInterface : Java.Lang.Object
	{
		private readonly UsbEndpoint[] endpoints = { new UsbEndpoint(UsbAddressing.In), new UsbEndpoint(UsbAddressing.Out) };

		public UsbEndpoint GetEndpoint(int index)
		{
			return endpoints[index];
		}
	}

	public sealed class UsbEndpoint : Java.Lang.Object
	{
		internal UsbEndpoint(UsbAddressing direction)
		{
			Direction = direction;
		}

		public UsbAddressing Direction { get; }

		public int MaxPacketSize
		{
			get { return 64; }
		}
	}

	public sealed class UsbDeviceConnection : Java.Lang.Object
	{
		/// <summary>
		/// An FTDI chip answers an IN request within its latency time, with just the status bytes when
		/// no data came in.
		/// </summary>
		private const int LATENCY_MS = 16;
		private static readonly byte[] status = { 0x01, 0x60 };
		private readonly UsbDevice device;
		private readonly Socket socket;
		private volatile bool closed;

		internal UsbDeviceConnection(UsbDevice device)
		{
			this.device = device;
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socket.Connect(device.Host, device.Port);
		}

		public bool ClaimInterface(UsbInterface usbInterface, bool force)
		{
			return !closed;
		}

		public bool ReleaseInterface(UsbInterface usbInterface)
		{
			return !closed;
		}

		public int ControlTransfer(UsbAddressing requestType, int request, int value, int index, byte[] buffer, int length, int timeout)
		{
			return closed || device.Detached ? -1 : length;
		}

		public int BulkTransfer(UsbEndpoint endpoint, byte[] buffer, int length, int timeout)
		{
			return BulkTransfer(endpoint, buffer, 0, length, timeout);
		}

		/// <summary>
		/// The count of bytes moved, or -1 once the connection is closed, the device detached or
		/// the peer gone.
		/// </summary>
		public int BulkTransfer(UsbEndpoint endpoint, byte[] buffer, int offset, int length, int timeout)
		{
			try
			{
				if (!closed && !device.Detached)
				{
					if (endpoint.Direction == UsbAddressing.Out)
					{
						return socket.Send(buffer, offset, length, SocketFlags.None);
					}
					int wait = timeout > 0 ? Math.Min(timeout, LATENCY_MS) : LATENCY_MS;
					Array.Copy(status, 0, buffer, offset, status.Length);
					if (!socket.Poll(wait * 1000, SelectMode.SelectRead))
					{
						return status.Length;
					}
					int count = socket.Receive(buffer, offset + status.Length, Math.Min(length, endpoint.MaxPacketSize) - status.Length, SocketFlags.None);
					if (count > 0)
					{
						return count + status.Length;
					}
				}
			}
			catch (Exception)
			{
			}
			Thread.Sleep(LATENCY_MS);
			return -1;
		}

		public void Close()
		{
			closed = true;
			socket.Close();
		}
	}
}
