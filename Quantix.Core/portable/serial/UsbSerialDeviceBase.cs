/*
 * Opens an Android USB device, claims its interface 0 and takes its first two endpoints as IN and
 * OUT according to their direction. A long-running background loop then does all transfers. Write
 * only enqueues packets. On each pass the loop sends at most one queued packet as a bulk OUT
 * transfer, then performs one bulk IN read and passes any bytes to the subclass through
 * OnUsbDataReceived. Close cancels the loop's token before releasing the interface and closing the
 * connection. deviceLock guards the open flag in Open, Close and IsOpen.
 */
using Android.App;
using Android.Hardware.Usb;
using Android.Util;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace com.ixberel.portable.serial
{
  /// <summary>
  /// Keeps a reference to the caller's array, so changing it before the loop sends the packet
  /// changes what is sent.
  /// </summary>
  internal class WriteQueuePacket
  {
    internal WriteQueuePacket(byte[] buffer, int offset, int length)
    {
      this.Buffer = buffer;
      this.Offset = offset;
      this.Length = length;
    }

    public byte[] Buffer { get; }

    public int Offset { get; }

    public int Length { get; }
  }

  public abstract class UsbSerialDeviceBase : UsbSerialBase, IUsbSerialDevice
  {
    private static readonly string TAG = nameof (UsbSerialDeviceBase);
    /// <summary>
    /// BulkTransfer returns a negative value on failure, so any result of -1 or below counts as a
    /// failed write.
    /// </summary>
    protected const int FAILURE = -1;
    protected CancellationTokenSource cancellationTokenSource;
    protected object controlLock;
    protected object deviceLock;
    protected UsbEndpoint inEndpoint;
    protected bool isUsbSerialDeviceOpen;
    protected UsbEndpoint outEndpoint;
    protected object readLock;
    protected UsbDevice usbDevice;
    protected UsbDeviceConnection usbDeviceConnection;
    protected UsbInterface usbInterface;
    internal ConcurrentQueue<WriteQueuePacket> writeQueue;

    protected UsbSerialDeviceBase(UsbDevice device)
    {
      this.usbDevice = device;
      this.isUsbSerialDeviceOpen = false;
      this.deviceLock = new object();
      this.readLock = new object();
      this.controlLock = new object();
      this.writeQueue = new ConcurrentQueue<WriteQueuePacket>();
    }

    public abstract void OnUsbDataReceived(byte[] buffer, int offset, int count);

    /// <summary>
    /// Returns true at once if already open. If any step fails, the catch resets the flag, closes
    /// any connection and returns false.
    /// </summary>
    public virtual bool Open()
    {
      lock (this.deviceLock)
      {
        if (this.isUsbSerialDeviceOpen)
          return true;
        try
        {
          this.usbDeviceConnection = ((UsbManager) Application.Context.GetSystemService("usb")).OpenDevice(this.usbDevice);
          this.cancellationTokenSource = new CancellationTokenSource();
          this.usbInterface = this.usbDevice.GetInterface(0);
          this.isUsbSerialDeviceOpen = this.usbDeviceConnection.ClaimInterface(this.usbInterface, true);
          // The first endpoint's direction decides both roles: if it is IN, the second is taken as
          // OUT, and otherwise the reverse.
          UsbEndpoint endpoint1 = this.usbInterface.GetEndpoint(0);
          UsbEndpoint endpoint2 = this.usbInterface.GetEndpoint(1);
          if (endpoint1.Direction == UsbAddressing.In)
          {
            this.inEndpoint = endpoint1;
            this.outEndpoint = endpoint2;
          }
          else
          {
            this.outEndpoint = endpoint1;
            this.inEndpoint = endpoint2;
          }
          if (!this.isUsbSerialDeviceOpen || this.outEndpoint == null || this.inEndpoint == null)
            throw new IOException();
          // LongRunning requests a dedicated thread, because the loop spends much of its time
          // blocked inside BulkTransfer.
          Task.Factory.StartNew(new Action(this.BulkTransferTask), this.cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        catch (Exception ex)
        {
          this.isUsbSerialDeviceOpen = false;
          // If OpenDevice returned null, ClaimInterface threw and the connection is still null, so
          // this call does nothing.
          this.usbDeviceConnection?.Close();
          Logger.Instance.LogException(ex);
        }
      }
      return this.isUsbSerialDeviceOpen;
    }

    public virtual bool IsOpen()
    {
      lock (this.deviceLock)
        return this.isUsbSerialDeviceOpen;
    }

    /// <summary>
    /// Returns true in every case; if an exception occurs before the flag is cleared, it is only
    /// logged and the device still reports open.
    /// </summary>
    public virtual bool Close()
    {
      lock (this.deviceLock)
      {
        if (this.isUsbSerialDeviceOpen)
        {
          try
          {
            // The task is cancelled before the connection is closed, so the loop can stop instead
            // of reading from a closed connection; the interface is released while the connection
            // can still do it.
            this.cancellationTokenSource?.Cancel();
            this.usbDeviceConnection?.ReleaseInterface(this.usbInterface);
            this.usbDeviceConnection?.Close();
            this.isUsbSerialDeviceOpen = false;
          }
          catch (Exception ex)
          {
            Log.Debug(UsbSerialDeviceBase.TAG, "Exception on Close()" + ex.Message);
          }
        }
        return true;
      }
    }

    /// <summary>
    /// Used directly as the bulk transfer timeouts and start at 0 unless set.
    /// </summary>
    public int ReadTimeoutMs { get; set; }

    public int WriteTimeoutMs { get; set; }

    public abstract AvBaudRate BaudRate { get; set; }

    public abstract int DataBits { get; set; }

    public abstract AvStopBits StopBits { get; set; }

    public abstract AvParity Parity { get; set; }

    public abstract AvHandShake Handshake { get; set; }

    /// <summary>
    /// Empties only the pending write queue; received data is not held here.
    /// </summary>
    public void ClearBuffers()
    {
      while (!this.writeQueue.IsEmpty)
      {
        WriteQueuePacket result = null;
        this.writeQueue.TryDequeue(out result);
      }
    }

    /// <summary>
    /// Packets are dropped without notice while closed; otherwise they wait for the loop to send
    /// them.
    /// </summary>
    public virtual void Write(byte[] buffer, int offset, int count)
    {
      if (!this.isUsbSerialDeviceOpen)
        return;
      this.writeQueue.Enqueue(new WriteQueuePacket(buffer, offset, count));
    }

    protected void BulkTransferTask()
    {
      // One buffer sized to the IN endpoint's packet size is reused on every pass, so
      // OnUsbDataReceived must use or copy the bytes before returning.
      byte[] buffer = new byte[this.inEndpoint.MaxPacketSize];
      while (!this.cancellationTokenSource.IsCancellationRequested && this.usbDeviceConnection != null)
      {
        try
        {
          if (!this.writeQueue.IsEmpty)
          {
            WriteQueuePacket result;
            if (this.writeQueue.TryDequeue(out result))
            {
              // With a null connection, the ?. makes the result null, and null <= -1 is false, so
              // nothing is thrown.
              if (this.usbDeviceConnection?.BulkTransfer(this.outEndpoint, result.Buffer, result.Offset, result.Length, this.WriteTimeoutMs) <= UsbSerialDeviceBase.FAILURE)
                throw new IOException(UsbSerialDeviceBase.TAG + ": - Failed write!");
            }
          }
        }
        catch (Exception ex)
        {
          // A failed packet is logged and not retried; the loop continues with the read.
          Logger.Instance.LogException(ex);
        }
        try
        {
          // Each pass can block here for up to ReadTimeoutMs, and only one packet is sent per
          // pass. With 3000 ms and no incoming data, three queued packets can take about 9 s to
          // send.
          int length = this.usbDeviceConnection.BulkTransfer(this.inEndpoint, buffer, buffer.Length, this.ReadTimeoutMs);
          // Bytes read after cancellation are discarded rather than delivered during Close.
          if (length > 0 && !this.cancellationTokenSource.IsCancellationRequested)
            this.OnUsbDataReceived(buffer, 0, length);
        }
        catch (Exception ex)
        {
          Logger.Instance.LogException(ex);
        }
      }
    }
  }
}
