/*
 * Defines integer codes for data bits, stop bits, parity and flow control, plus a default read
 * buffer size and a USB timeout, shared by the serial device classes that derive from it.
 */
namespace com.ixberel.portable.serial
{
  public abstract class UsbSerialBase
  {
    protected const int DATA_BITS_5 = 5;
    protected const int DATA_BITS_6 = 6;
    protected const int DATA_BITS_7 = 7;
    protected const int DATA_BITS_8 = 8;
    protected const int STOP_BITS_1 = 1;
    /// <summary>
    /// STOP_BITS_15 is 3, out of step with the other stop-bit codes, so code must use the constants
    /// rather than bit counts.
    /// </summary>
    protected const int STOP_BITS_15 = 3;
    protected const int STOP_BITS_2 = 2;
    protected const int PARITY_NONE = 0;
    protected const int PARITY_ODD = 1;
    protected const int PARITY_EVEN = 2;
    protected const int PARITY_MARK = 3;
    protected const int PARITY_SPACE = 4;
    protected const int FLOW_CONTROL_OFF = 0;
    protected const int FLOW_CONTROL_RTS_CTS = 1;
    protected const int FLOW_CONTROL_DSR_DTR = 2;
    protected const int FLOW_CONTROL_XON_XOFF = 3;
    protected const int DEFAULT_READ_BUFFER_SIZE = 4096;
    protected const int USB_TIMEOUT = 5000;

    protected UsbSerialBase()
    {
    }
  }
}
