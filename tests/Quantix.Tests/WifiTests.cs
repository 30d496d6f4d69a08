/*
 * Lists the networks in range through QUANTIX_WIFI_NETWORKS as comma-separated SSID:password
 * pairs, Cafe with an empty password, then enables wifi, joins one network and disconnects.
 */
using com.ixberel.portable.wifi;
using System;
using Xunit;

namespace Quantix.Tests
{
    public class WifiTests
    {
        [Fact]
        public void JoinsANetworkInRangeAndLeavesIt()
        {
            Environment.SetEnvironmentVariable("QUANTIX_WIFI_NETWORKS", "Quantix_7:secret7,Cafe:");
            var wifi = Composition.Container.GetInstance<IWifiManager>();

            wifi.Enable = true;
            Assert.True(wifi.Enable);
            Assert.Equal(new[] { "Quantix_7", "Cafe" }, wifi.AvailableNetworkSSIDs);
            // A network out of range cannot be joined.
            Assert.Equal(ConnectionStatus.Failure, wifi.Connect("Elsewhere", "secret", 120000));
            Assert.Equal(ConnectionStatus.Success, wifi.Connect("Quantix_7", "secret7", 120000));
            Assert.Equal("Quantix_7", wifi.CurrentSSID);

            wifi.Disconnect();
            // Disconnect also switches wifi off and clears the current SSID.
            Assert.False(wifi.Enable);
            Assert.Null(wifi.CurrentSSID);
        }
    }
}
