// Replacement for the XBee library (Kveer.XBeeApi.Models): addresses, received messages and the
// radio settings the code names.
using System;
using System.Linq;

namespace Kveer.XBeeApi.Models
{
    /// <summary>
    /// A 64-bit radio address, written as 16 upper-case hex digits.
    /// </summary>
    public class XBee64BitAddress
    {
        private readonly byte[] value;

        public XBee64BitAddress(string address) : this(Utils.HexUtils.Parse(address.PadLeft(16, '0')))
        {
        }

        public XBee64BitAddress(byte[] address)
        {
            value = address.ToArray();
        }

        public byte[] GetValue() => value.ToArray();

        public override string ToString() => Convert.ToHexString(value);

        public override bool Equals(object obj) => obj is XBee64BitAddress other && other.ToString() == ToString();

        public override int GetHashCode() => ToString().GetHashCode();
    }

    /// <summary>
    /// A 16-bit network address, written as 4 upper-case hex digits.
    /// </summary>
    public class XBee16BitAddress
    {
        private readonly byte[] value;

        public XBee16BitAddress(string address) : this(Utils.HexUtils.Parse(address.PadLeft(4, '0')))
        {
        }

        public XBee16BitAddress(byte[] address)
        {
            value = address.ToArray();
        }

        public byte[] GetValue() => value.ToArray();

        public override string ToString() => Convert.ToHexString(value);
    }

    /// <summary>
    /// Data received from a remote radio through the local one.
    /// </summary>
    public class XBeeMessage
    {
        public XBeeMessage(RemoteXBeeDevice remoteDevice, XBeeDevice localDevice, byte[] data, bool isBroadcast)
        {
            RemoteDevice = remoteDevice;
            LocalDevice = localDevice;
            Data = data;
            IsBroadcast = isBroadcast;
        }

        public RemoteXBeeDevice RemoteDevice { get; }

        public XBeeDevice LocalDevice { get; }

        public byte[] Data { get; }

        public bool IsBroadcast { get; }
    }

    /// <summary>
    /// How frames travel on the serial line; the value is the radio's AP setting.
    /// </summary>
    public enum OperatingMode
    {
        API = 1,
        ApiOperatingModeWithEscapeCharacters = 2
    }

    /// <summary>
    /// The radio's role in the mesh; the value is its CE setting.
    /// </summary>
    public enum XBeeProRole
    {
        XBeeProEndDevice = 2
    }

    /// <summary>
    /// Transmit options byte of a transmit request; the value is also the radio's TO setting.
    /// </summary>
    public enum XBeeTransmitOptions
    {
        PointMultipointMode = 0x40
    }
}
