/*
 * Probes for an XBee radio over one connection and pushes a configuration into it. Subclasses fill
 * testBaudRates. Connect tries the rates in list order, building a fresh XBeeDevice for each, and
 * configures and returns the first that opens, or null when none opens. A parameter the radio
 * answers with a status other than Ok is logged and passed over, so the returned device may hold
 * only some of the settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Kveer.XBeeApi;
using Kveer.XBeeApi.Connection;
using Kveer.XBeeApi.Exceptions;
using Kveer.XBeeApi.Models;
using Kveer.XBeeApi.Utils;

namespace com.ixberel.portable.serial
{
    /// <summary>
    /// The settings the local radio must have. Connect finds the radio's baud rate by trying each
    /// test rate, writes every setting that is given, stores them (WR) and applies them (AC); a
    /// different preferred baud rate is set last and the port follows it.
    /// </summary>
    public abstract class XBeeConnectionConfigurationBase : IXBeeConnectionConfiguration
    {
        /// <summary>
        /// This list is empty unless a subclass adds rates; with none, Connect returns null without
        /// touching the port.
        /// </summary>
        protected IList<AvBaudRate> testBaudRates = new List<AvBaudRate>();

        /// <summary>
        /// The BD code is the position in this array: R1200 is 0, R9600 is 3, R230400 is 8.
        /// </summary>
        private static readonly AvBaudRate[] BaudRateCodes =
        {
            AvBaudRate.R1200, AvBaudRate.R2400, AvBaudRate.R4800, AvBaudRate.R9600,
            AvBaudRate.R19200, AvBaudRate.R38400, AvBaudRate.R57600, AvBaudRate.R115200, AvBaudRate.R230400
        };

        /// <summary>
        /// Unknown keeps whatever rate the radio answered at.
        /// </summary>
        public AvBaudRate PreferredBaudRate { get; set; }
        public OperatingMode PreferredOperatingMode { get; set; }
        public string PreambleId { get; set; }
        public string NetworkId { get; set; }
        public string ChannelMask { get; set; }
        public string EncryptionEnable { get; set; }
        public string EncryptionKey { get; set; }
        public string BroadcastTransmits { get; set; }
        public string UnicastTransmitRetries { get; set; }
        public string NodeIdentifier { get; set; }
        public XBeeProRole Role { get; set; }
        public XBeeTransmitOptions TransmitOptions { get; set; }

        public XBeeDevice Connect(IConnectionInterface connection)
        {
            foreach (var baudRate in testBaudRates)
            {
                connection.BaudRate = (int)baudRate;
                var device = new XBeeDevice(connection, PreferredOperatingMode);
                try
                {
                    device.Open();
                }
                catch (XBeeException)
                {
                    // Only XBeeException counts as no radio at this rate; any other exception
                    // leaves Connect.
                    Logger.Instance.LogMessage("XBee: no radio at " + (int)baudRate + " baud");
                    continue;
                }

                Logger.Instance.LogMessage("XBee: radio " + device.Get64BitAddress() + " at " + (int)baudRate + " baud");
                // Example: a radio found at 9600 with a preferred rate of R115200 gets BD 7, and
                // then the port moves to 115200. A radio found at 115200 gets no BD.
                var changeBaudRate = PreferredBaudRate != AvBaudRate.Unknown && PreferredBaudRate != baudRate;
                WriteSettings(device, changeBaudRate);
                if (changeBaudRate)
                {
                    connection.BaudRate = (int)PreferredBaudRate;
                }
                return device;
            }
            return null;
        }

        /// <summary>
        /// The radio takes the new baud rate, if any, with the other settings when they are applied.
        /// </summary>
        private void WriteSettings(XBeeDevice device, bool changeBaudRate)
        {
            var hexUtils = new HexUtils();
            // The operating mode's enum value is sent as the single AP byte.
            Write(device, "AP", new[] { (byte)PreferredOperatingMode });
            WriteHex(device, hexUtils, "HP", PreambleId);
            WriteHex(device, hexUtils, "ID", NetworkId);
            WriteHex(device, hexUtils, "CM", ChannelMask);
            WriteHex(device, hexUtils, "EE", EncryptionEnable);
            WriteHex(device, hexUtils, "KY", EncryptionKey);
            WriteHex(device, hexUtils, "MT", BroadcastTransmits);
            WriteHex(device, hexUtils, "RR", UnicastTransmitRetries);
            // NI goes as ASCII text rather than hex, and is skipped when empty.
            if (!string.IsNullOrEmpty(NodeIdentifier))
            {
                Write(device, "NI", Encoding.ASCII.GetBytes(NodeIdentifier));
            }
            Write(device, "CE", new[] { (byte)Role });
            Write(device, "TO", new[] { (byte)TransmitOptions });
            if (changeBaudRate)
            {
                Write(device, "BD", new[] { (byte)Array.IndexOf(BaudRateCodes, PreferredBaudRate) });
            }
            // WR stores everything written so far in the radio's memory, then AC applies it. Both
            // take no value, hence the empty arrays.
            Write(device, "WR", new byte[0]);
            Write(device, "AC", new byte[0]);
        }

        /// <summary>
        /// A value that is not hex (such as a key not filled in) is not written.
        /// </summary>
        private static void WriteHex(XBeeDevice device, HexUtils hexUtils, string parameter, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            byte[] bytes;
            try
            {
                // Odd-length text gets a leading zero so it splits into whole bytes: ABC becomes
                // 0ABC, sent as 0x0A 0xBC.
                bytes = hexUtils.HexStringToByteArray(value.Length % 2 == 1 ? "0" + value : value);
            }
            catch (FormatException)
            {
                Logger.Instance.LogMessage("XBee: " + parameter + " is not hex and was not written.");
                return;
            }
            Write(device, parameter, bytes);
        }

        private static void Write(XBeeDevice device, string parameter, byte[] value)
        {
            // Any status other than Ok is only logged, and the caller goes on with the next
            // parameter.
            var status = device.SetParameter(parameter, value).Status;
            if (status != AtCommandStatus.Ok)
            {
                Logger.Instance.LogMessage("XBee: AT " + parameter + " answered " + status);
            }
        }
    }
}
