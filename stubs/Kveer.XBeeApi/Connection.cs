// Replacement for the XBee library (Kveer.XBeeApi.Connection): the serial link a device talks over
// and the radio configuration the code hands around.
namespace Kveer.XBeeApi.Connection
{
    /// <summary>
    /// The byte link to the local radio. ReadData returns at once with what has arrived (0 when
    /// nothing has).
    /// </summary>
    public interface IConnectionInterface
    {
        void Open();

        void Close();

        bool IsOpen { get; }

        /// <summary>
        /// Bits per second on the link.
        /// </summary>
        int BaudRate { get; set; }

        int ReadData(byte[] buffer, int offset, int count);

        void WriteData(byte[] data);
    }

    public interface IXBeeConnectionConfiguration
    {
        string ChannelMask { get; set; }

        /// <summary>
        /// Opens the radio on the link and brings it to this configuration; null when no radio
        /// answers.
        /// </summary>
        XBeeDevice Connect(IConnectionInterface connection);
    }
}

namespace Kveer.XBeeApi.listeners
{
    using Kveer.XBeeApi.Models;

    public interface IDataReceiveListener
    {
        void DataReceived(XBeeMessage xbeeMessage);
    }
}

namespace Kveer.XBeeApi.Exceptions
{
    /// <summary>
    /// The local radio did not answer.
    /// </summary>
    public class XBeeException : System.Exception
    {
        public XBeeException(string message) : base(message)
        {
        }
    }
}

namespace Kveer.XBeeApi.Utils
{
    using System;

    public class HexUtils
    {
        public byte[] HexStringToByteArray(string hex) => Parse(hex);

        internal static byte[] Parse(string hex) => Convert.FromHexString(hex);
    }
}
