/*
 * Wraps an FTDI USB serial device as a stream-like serial port. Line settings pass straight
 * through to the device object, and incoming bytes arrive through the listener callbacks into a
 * thread-safe byte queue. Read, ReadByte and ReadLine take only bytes already in that queue, while
 * writes go directly to the device. Changing any line setting empties the queue, so bytes received
 * under the old settings are not read under the new ones. Open raises DTR and RTS after opening,
 * and Close lowers them before closing.
 */
using Android.Hardware.Usb;
using com.ixberel.portable;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace com.ixberel.portable.serial
{
  public class AvSerialPort : IAvSerialPort, IUsbSerialDeviceListener, IDisposable
  {
    private const int READ_BUFFER_SIZE_DEFAULT = 4096;
    private const int WRITE_BUFFER_SIZE_DEFAULT = 4096;
    private const int READ_TIMEOUT_DEFAULT_MS = 3000;
    private const int WRITE_TIMEOUT_DEFAULT_MS = 3000;
    private readonly FtdiUsbSerialDevice ftdiUsbSerialDevice;
    private readonly UsbDevice usbDevice;
    /// <summary>
    /// Filled by OnInEndpointDataReceived and drained one byte at a time by ReadByte; Read,
    /// ReadLine and ClearReceiveBuffer all go through it.
    /// </summary>
    private readonly ConcurrentQueue<byte> readBuffer;

    public AvSerialPort(UsbDevice usbDevice)
    {
      this.ReadBufferSize = AvSerialPort.READ_BUFFER_SIZE_DEFAULT;
      this.WriteBufferSize = AvSerialPort.WRITE_BUFFER_SIZE_DEFAULT;
      // The queue must exist before the setters below run, because each setter calls
      // ClearReceiveBuffer, which would fail on a null queue; the device object must exist before
      // them for the same reason.
      this.readBuffer = new ConcurrentQueue<byte>();
      this.usbDevice = usbDevice;
      this.ftdiUsbSerialDevice = new FtdiUsbSerialDevice(this, usbDevice);
      this.DataBits = 8;
      this.StopBits = AvStopBits.One;
      this.Handshake = AvHandShake.None;
      this.BaudRate = AvBaudRate.B_9600;
      this.ReadTimeoutMs = READ_TIMEOUT_DEFAULT_MS;
      this.WriteTimeoutMs = WRITE_TIMEOUT_DEFAULT_MS;
    }

    public event SerialDataReceived OnSerialDataReceived;

    public string Name => this.usbDevice.DeviceName;

    public AvBaudRate BaudRate
    {
      get => this.ftdiUsbSerialDevice.BaudRate;
      set
      {
        this.ftdiUsbSerialDevice.BaudRate = value;
        this.ClearReceiveBuffer();
      }
    }

    public AvParity Parity
    {
      get => this.ftdiUsbSerialDevice.Parity;
      set
      {
        this.ftdiUsbSerialDevice.Parity = value;
        this.ClearReceiveBuffer();
      }
    }

    public AvStopBits StopBits
    {
      get => this.ftdiUsbSerialDevice.StopBits;
      set
      {
        this.ftdiUsbSerialDevice.StopBits = value;
        this.ClearReceiveBuffer();
      }
    }

    public int DataBits
    {
      get => this.ftdiUsbSerialDevice.DataBits;
      set
      {
        this.ftdiUsbSerialDevice.DataBits = value;
        this.ClearReceiveBuffer();
      }
    }

    public AvHandShake Handshake
    {
      get => this.ftdiUsbSerialDevice.Handshake;
      set
      {
        this.ftdiUsbSerialDevice.Handshake = value;
        this.ClearReceiveBuffer();
      }
    }

    /// <summary>
    /// Bounds how long ReadLine waits for a newline; defaults to 3000 ms.
    /// </summary>
    public int ReadTimeoutMs { get; set; }

    public int WriteTimeoutMs { get; set; }

    public int ReadBufferSize { get; set; }

    public int WriteBufferSize { get; set; }

    /// <summary>
    /// Never waits: the amount copied is fixed when the call starts. With count 10 and 4 bytes
    /// queued, it fills buffer[offset] to buffer[offset+3] and returns 4; with an empty queue it
    /// returns 0.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
      int num = 0;
      if (this.readBuffer != null)
      {
        num = Math.Min(count, this.readBuffer.Count);
        for (int index = 0; index < num; ++index)
          buffer[index + offset] = this.ReadByte();
      }
      return num;
    }

    public void Write(byte[] buffer, int offset, int count) => this.ftdiUsbSerialDevice.Write(buffer, offset, count);

    /// <summary>
    /// Waits up to ReadTimeoutMs for a whole line and returns it without its "\n"; on timeout it
    /// throws TimeoutException and leaves the bytes queued.
    /// </summary>
    public string ReadLine()
    {
      DateTime deadline = DateTime.UtcNow.AddMilliseconds(this.ReadTimeoutMs);
      // Polls every 10 ms; Contains enumerates a point-in-time snapshot of the queue, so a newline
      // enqueued after a check is found on the next pass.
      while (!this.readBuffer.Contains((byte) 10))
      {
        if (DateTime.UtcNow > deadline)
          throw new TimeoutException("No line received.");
        Thread.Sleep(10);
      }
      MemoryStream line = new MemoryStream();
      // With a newline known to be queued, this stops at it unless something else drains the queue
      // meanwhile. The newline is consumed but not kept, and a preceding "\r" is kept, so "OK\r\n"
      // yields "OK\r".
      for (byte value = this.ReadByte(); value != (byte) 10; value = this.ReadByte())
        line.WriteByte(value);
      return Encoding.ASCII.GetString(line.ToArray());
    }

    public void WriteLine(string text)
    {
      // Encoding.ASCII turns characters outside 0 to 127 into '?'; the appended "\n" is the
      // terminator ReadLine looks for.
      byte[] bytes = Encoding.ASCII.GetBytes(text + "\n");
      this.Write(bytes, 0, bytes.Length);
    }

    public void Open()
    {
      this.ftdiUsbSerialDevice?.Open();
      this.ftdiUsbSerialDevice?.SetDtr(true);
      this.ftdiUsbSerialDevice?.SetRts(true);
    }

    public void Close()
    {
      this.ftdiUsbSerialDevice?.SetDtr(false);
      this.ftdiUsbSerialDevice?.SetRts(false);
      this.ftdiUsbSerialDevice?.Close();
    }

    public bool IsOpen => this.ftdiUsbSerialDevice.IsOpen();

    /// <summary>
    /// Throws IOException on an empty queue instead of waiting, so callers should check BytesToRead
    /// first.
    /// </summary>
    public byte ReadByte()
    {
      if (this.readBuffer != null)
      {
        byte result = 0;
        if (this.readBuffer.TryDequeue(out result))
          return result;
      }
      throw new IOException("Receive buffer empty!");
    }

    public int BytesToRead => this.readBuffer.Count;

    public void ClearReceiveBuffer()
    {
      while (!this.readBuffer.IsEmpty)
      {
        byte result;
        this.readBuffer.TryDequeue(out result);
      }
    }

    public void Dispose() => this.ftdiUsbSerialDevice?.Close();

    /// <summary>
    /// Drops the chunk when length is zero or negative or the device reports closed. Otherwise it
    /// queues every byte before raising OnSerialDataReceived once, so a handler sees the whole
    /// chunk in BytesToRead.
    /// </summary>
    public void OnInEndpointDataReceived(byte[] buffer, int offset, int length)
    {
      if (length <= 0 || !this.ftdiUsbSerialDevice.IsOpen())
        return;
      for (int index = 0; index < length; ++index)
        this.readBuffer.Enqueue(buffer[offset + index]);
      this.OnSerialDataReceived?.Invoke(AvSerialData.Chars);
    }

    /// <summary>
    /// Line-state changes and line errors are only logged; the receive queue is left as it is.
    /// </summary>
    public void OnCtsChanged(bool ctsState) => Logger.Instance.LogMessage("AvSerialPort CTS Change: " + ctsState.ToString());

    public void OnDsrChanged(bool dsrState) => Logger.Instance.LogMessage("AvSerialPort DSR Change: " + dsrState.ToString());

    public void OnParityError() => Logger.Instance.LogMessage("AvSerialPort parity error.");

    public void OnFramingError() => Logger.Instance.LogMessage("AvSerialPort framing error.");

    public void OnOverrunError() => Logger.Instance.LogMessage("AvSerialPort overrun error.");

    public void OnBreakInterrupt()
    {
    }
  }
}
