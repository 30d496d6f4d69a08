/*
 * Adapts an IAvSerialPort to the XBee library's IConnectionInterface by passing each call on to
 * the port; XBeeRadioMonitorBase wraps each added port in one and hands it to the connection
 * configuration.
 */
using com.ixberel.portable.serial;
using Kveer.XBeeApi.Connection;

namespace com.ixberel.portable.XBee
{
    /// <summary>
    /// Carries an XBee device's bytes over a serial port.
    /// </summary>
    public class SerialPortConnection : IConnectionInterface
    {
        private readonly IAvSerialPort serialPort;

        public SerialPortConnection(IAvSerialPort serialPort)
        {
            this.serialPort = serialPort;
        }

        public bool IsOpen => serialPort.IsOpen;

        public int BaudRate
        {
            // The casts pass the number through unchanged, so a rate that AvBaudRate does not name
            // still reaches the port as that number.
            get { return (int)serialPort.BaudRate; }
            set { serialPort.BaudRate = (AvBaudRate)value; }
        }

        public void Open()
        {
            // An already open port is not opened again, so Open may be called twice.
            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }
        }

        public void Close()
        {
            serialPort.Close();
        }

        public int ReadData(byte[] buffer, int offset, int count)
        {
            return serialPort.Read(buffer, offset, count);
        }

        public void WriteData(byte[] data)
        {
            serialPort.Write(data, 0, data.Length);
        }
    }
}
