using Android.Hardware.Usb;
using System;

namespace com.ixberel.portable.serial
{
  /// <summary>
  /// Driver for FTDI serial adapters. Line settings, flow control and the DTR/RTS lines are sent as
  /// FTDI vendor control requests, at once while the port is open and all together when it opens.
  /// Every IN packet starts with two status bytes (modem status, line status); they are taken off
  /// and reported, and only the data after them reaches the listener.
  /// </summary>
  public class FtdiUsbSerialDevice : UsbSerialDeviceBase
  {
    private const int FTDI_DEVICE_OUT_REQTYPE = 0x40;
    private const int FTDI_SIO_RESET = 0;
    private const int FTDI_SIO_MODEM_CTRL = 1;
    private const int FTDI_SIO_SET_FLOW_CTRL = 2;
    private const int FTDI_SIO_SET_BAUD_RATE = 3;
    private const int FTDI_SIO_SET_DATA = 4;
    private const int FTDI_SIO_SET_DTR_HIGH = 0x0101;
    private const int FTDI_SIO_SET_DTR_LOW = 0x0100;
    private const int FTDI_SIO_SET_RTS_HIGH = 0x0202;
    private const int FTDI_SIO_SET_RTS_LOW = 0x0200;
    private const int FTDI_STATUS_LENGTH = 2;
    private const int FTDI_XON = 0x11;
    private const int FTDI_XOFF = 0x13;
    /// <summary>
    /// The baud divisor's fraction, in eighths, is sent as these codes in bits 14 to 16.
    /// </summary>
    private static readonly int[] FRACTION_CODES = new int[8] { 0, 3, 2, 4, 1, 5, 6, 7 };
    private readonly IUsbSerialDeviceListener listener;
    private AvBaudRate baudRate;
    private int dataBits;
    private AvStopBits stopBits;
    private AvParity parity;
    private AvHandShake handshake;
    private bool cts;
    private bool dsr;

    public FtdiUsbSerialDevice(IUsbSerialDeviceListener listener, UsbDevice device)
      : base(device)
    {
      this.listener = listener;
    }

    public override AvBaudRate BaudRate
    {
      get => this.baudRate;
      set
      {
        this.baudRate = value;
        this.SendBaudRate();
      }
    }

    public override int DataBits
    {
      get => this.dataBits;
      set
      {
        this.dataBits = value;
        this.SendLineSettings();
      }
    }

    public override AvStopBits StopBits
    {
      get => this.stopBits;
      set
      {
        this.stopBits = value;
        this.SendLineSettings();
      }
    }

    public override AvParity Parity
    {
      get => this.parity;
      set
      {
        this.parity = value;
        this.SendLineSettings();
      }
    }

    public override AvHandShake Handshake
    {
      get => this.handshake;
      set
      {
        this.handshake = value;
        this.SendFlowControl();
      }
    }

    /// <summary>
    /// Resets the chip, then sends the settings made while the port was closed.
    /// </summary>
    public override bool Open()
    {
      if (!base.Open())
        return false;
      this.SendControl(FTDI_SIO_RESET, 0, 0);
      this.SendBaudRate();
      this.SendLineSettings();
      this.SendFlowControl();
      return true;
    }

    public void SetDtr(bool state) => this.SendControl(FTDI_SIO_MODEM_CTRL, state ? FTDI_SIO_SET_DTR_HIGH : FTDI_SIO_SET_DTR_LOW, 0);

    public void SetRts(bool state) => this.SendControl(FTDI_SIO_MODEM_CTRL, state ? FTDI_SIO_SET_RTS_HIGH : FTDI_SIO_SET_RTS_LOW, 0);

    /// <summary>
    /// Each transfer is one packet (the base reads MaxPacketSize bytes), led by its status bytes.
    /// Example: a 64-byte packet gives 62 bytes of data, a 2-byte one only status.
    /// </summary>
    public override void OnUsbDataReceived(byte[] buffer, int offset, int count)
    {
      if (count < FTDI_STATUS_LENGTH)
        return;
      this.OnStatus(buffer[offset], buffer[offset + 1]);
      if (count > FTDI_STATUS_LENGTH)
        this.listener.OnInEndpointDataReceived(buffer, offset + FTDI_STATUS_LENGTH, count - FTDI_STATUS_LENGTH);
    }

    /// <summary>
    /// CTS and DSR are reported when they change; overrun, parity, framing and break whenever the
    /// line status shows them.
    /// </summary>
    private void OnStatus(byte modemStatus, byte lineStatus)
    {
      bool newCts = (modemStatus & 0x10) != 0;
      bool newDsr = (modemStatus & 0x20) != 0;
      if (newCts != this.cts)
        this.listener.OnCtsChanged(this.cts = newCts);
      if (newDsr != this.dsr)
        this.listener.OnDsrChanged(this.dsr = newDsr);
      if ((lineStatus & 0x02) != 0)
        this.listener.OnOverrunError();
      if ((lineStatus & 0x04) != 0)
        this.listener.OnParityError();
      if ((lineStatus & 0x08) != 0)
        this.listener.OnFramingError();
      if ((lineStatus & 0x10) != 0)
        this.listener.OnBreakInterrupt();
    }

    /// <summary>
    /// The chip divides 3 MHz by the divisor, which has a fraction in eighths. Example: 9600 baud
    /// is 312.5, sent as 0x4138.
    /// </summary>
    private void SendBaudRate()
    {
      if (this.baudRate == AvBaudRate.Unknown)
        return;
      int eighths = (int) Math.Round(24000000.0 / (double) this.baudRate);
      int divisor = eighths >> 3 | FtdiUsbSerialDevice.FRACTION_CODES[eighths & 7] << 14;
      this.SendControl(FTDI_SIO_SET_BAUD_RATE, divisor & 0xFFFF, divisor >> 16);
    }

    /// <summary>
    /// Data bits in bits 0 to 7, parity (codes as in UsbSerialBase) in bits 8 to 10, stop bits in
    /// bits 11 and 12 (0 for one, 1 for one and a half, 2 for two).
    /// </summary>
    private void SendLineSettings()
    {
      int parityCode = this.parity == AvParity.Odd ? PARITY_ODD : this.parity == AvParity.Even ? PARITY_EVEN : this.parity == AvParity.Mark ? PARITY_MARK : this.parity == AvParity.Space ? PARITY_SPACE : PARITY_NONE;
      int ftdiStopBits = this.stopBits == AvStopBits.OnePointFive ? 1 : this.stopBits == AvStopBits.Two ? 2 : 0;
      this.SendControl(FTDI_SIO_SET_DATA, this.dataBits | parityCode << 8 | ftdiStopBits << 11, 0);
    }

    /// <summary>
    /// The flow mode goes in the high byte of the index: 1 for RTS/CTS, 2 for DTR/DSR, 4 for
    /// XON/XOFF, whose characters go in the value.
    /// </summary>
    private void SendFlowControl()
    {
      bool xonXoff = this.handshake == AvHandShake.XonXOff;
      int ftdiFlow = xonXoff ? 4 : this.handshake == AvHandShake.None ? 0 : 1;
      this.SendControl(FTDI_SIO_SET_FLOW_CTRL, xonXoff ? FTDI_XOFF << 8 | FTDI_XON : 0, ftdiFlow << 8);
    }

    /// <summary>
    /// Sent only while the port is open; a failed request is logged.
    /// </summary>
    private void SendControl(int request, int value, int index)
    {
      lock (this.controlLock)
      {
        if (!this.IsOpen())
          return;
        if (this.usbDeviceConnection.ControlTransfer((UsbAddressing) FTDI_DEVICE_OUT_REQTYPE, request, value, index, null, 0, USB_TIMEOUT) < 0)
          Logger.Instance.LogMessage("FtdiUsbSerialDevice: control request " + request + " failed.");
      }
    }
  }
}
