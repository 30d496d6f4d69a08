/*
 * Sets the ground station's XBee radio defaults on construction: it prefers 57600 baud in API mode
 * with escape characters and lists the baud rates to test. It fills the network, encryption, retry
 * and node settings as text values and sets an end-device role with point-to-multipoint transmit
 * options.
 */
namespace com.ixberel.pgcs
{
    using com.ixberel.portable.serial;
    using Kveer.XBeeApi.Connection;
    using Kveer.XBeeApi.Models;

    public class XBeeConnectionConfiguration : XBeeConnectionConfigurationBase
    {
        public XBeeConnectionConfiguration()
        {
            this.PreferredBaudRate = AvBaudRate.Baud57600;
            this.PreferredOperatingMode = OperatingMode.ApiOperatingModeWithEscapeCharacters;

            // Clearing first drops any rates already in the list, leaving only 57600 followed by
            // 9600.
            this.testBaudRates.Clear();
            this.testBaudRates.Add(AvBaudRate.Baud57600);
            this.testBaudRates.Add(AvBaudRate.Baud9600);
            this.PreambleId = "5";
            this.NetworkId = "7F";
            this.ChannelMask = "000000FFFFF7C000";
            this.EncryptionEnable = "1";
            this.EncryptionKey = "YOUR_ENCRYPTION_KEY_HEX";
            this.BroadcastTransmits = "0";
            this.UnicastTransmitRetries = "0";
            this.NodeIdentifier = "Quantix_GCS";
            this.Role = XBeeProRole.XBeeProEndDevice;
            this.TransmitOptions = XBeeTransmitOptions.PointMultipointMode;
        }
    }
}
