/*
 * Defines a platform-neutral serial port contract with line settings and timeouts as properties,
 * Open and Close, byte- and line-based reads and writes, and an event raised with an AvSerialData
 * value when input arrives.
 */
namespace com.ixberel.portable.serial {

    /// <summary>
    /// Handlers learn whether plain characters or an end-of-file character arrived.
    /// </summary>
    public delegate void SerialDataReceived(AvSerialData dataType);

    public interface IAvSerialPort {
        event SerialDataReceived OnSerialDataReceived;

        string Name { get; }

        AvBaudRate BaudRate { get; set; }
        AvParity Parity { get; set; }
        AvStopBits StopBits { get; set; }
        int DataBits { get; set; }
        AvHandShake Handshake { get; set; }
        int ReadTimeoutMs { get; set; }
        int WriteTimeoutMs { get; set; }
        int ReadBufferSize { get; set; }
        int WriteBufferSize { get; set; }

        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);

        string ReadLine();
        void WriteLine(string text);

        void Open();
        void Close();
        bool IsOpen { get;  }

        byte ReadByte();
        int BytesToRead { get;  }
        void ClearReceiveBuffer();
    }
}
