/*
 * Exercises the radio monitor end to end against a RadioPeer that the program reaches as an
 * attached USB radio over a loopback TCP port. AttachedRadio is an xUnit class fixture: it
 * composes the program and publishes the peer's port through environment variables before any
 * RadioTests instance exists, and clears the device list when disposed. Each test instance first
 * blocks until the peer has seen AC and the manager counts one radio, so every test starts with
 * the radio's settings applied. Tests inject frames with peer.Receive, poll vehicle data with
 * WaitFor, and read what the program wrote back through peer.Parameters, AtCommands and
 * NextCommandTo.
 */
using com.ixberel.pgcs.Quantix;
using com.ixberel.portable.gcs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Xunit;

namespace Quantix.Tests
{
    /// <summary>
    /// The radio peer attached as the stand-in's USB adapter, for the whole class.
    /// </summary>
    public sealed class AttachedRadio : IDisposable
    {
        /// <summary>
        /// Built by the property initializer before the constructor body runs, so its Port is known
        /// when the device entry is written.
        /// </summary>
        public RadioPeer Peer { get; } = new RadioPeer();

        public AttachedRadio()
        {
            // The container must be composed before RadioTests' field initializers ask it for the
            // radio and vehicle managers.
            Composition.EnsureComposed();
            Environment.SetEnvironmentVariable("QUANTIX_USB_PERMISSION", "granted");
            Environment.SetEnvironmentVariable("QUANTIX_USB_DEVICES", "0403:6001@127.0.0.1:" + Peer.Port);
        }

        public void Dispose()
        {
            // Only the device list is cleared, before the peer closes; the permission variable
            // stays set for later tests.
            Environment.SetEnvironmentVariable("QUANTIX_USB_DEVICES", null);
            Peer.Dispose();
        }
    }

    public class RadioTests : IClassFixture<AttachedRadio>
    {
        private readonly RadioPeer peer;
        /// <summary>
        /// The cast ties these tests to BoomRadioManager and throws InvalidCastException if the
        /// container yields another implementation.
        /// </summary>
        private readonly BoomRadioManager radioManager = (BoomRadioManager)Composition.Container.GetInstance<IRadioManager>();
        private readonly IVehicleManager vehicleManager = Composition.Container.GetInstance<IVehicleManager>();

        public RadioTests(AttachedRadio radio)
        {
            peer = radio.Peer;
            // The radio is ready once its settings are applied.
            WaitFor(() => peer.AtCommands.Contains("AC") && radioManager.GetRadioCount() == 1, 20);
        }

        /// <summary>
        /// Polls condition every 50 ms and fails the test with "timed out" once the limit has
        /// passed; a condition already true returns without sleeping. It is internal and static so
        /// StartTests can reuse it.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The time check comes before each sleep, so the last evaluation of condition can
                // happen just under the limit.
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Makes an aircraft known and heard by the station. boundTo travels in each heartbeat; the
        /// default 0x0000FFFF is what the unbound tests use, while 0x41B2C3D4 is the value that
        /// marks a vehicle bound here.
        /// </summary>
        private IVehicle Appear(string address, string name, uint boundTo = 0x0000FFFF)
        {
            // The first heartbeat from an unknown address makes the manager add a vehicle under
            // the name it carries.
            peer.Receive(address, RadioPeer.Heartbeat(name, boundTo));
            WaitFor(() => vehicleManager.GetVehicle(name) != null, 20);
            // The vehicle starts listening to its radio on a task of its own: a second heartbeat
            // that it counts shows it hears the radio.
            var vehicle = vehicleManager.GetVehicle(name);
            // Heartbeats are resent every 100 ms until messages_received reads anything other than
            // "1", giving up after 20 s.
            WaitFor(() =>
            {
                peer.Receive(address, RadioPeer.Heartbeat(name, boundTo));
                System.Threading.Thread.Sleep(100);
                return !"1".Equals(vehicle.GetReceivedDataModelProperty("messages_received"));
            }, 20);
            return vehicle;
        }

        [Fact]
        public void TheMonitorOpensTheRadioAndWritesItsSettings()
        {
            // The peer keeps each AT parameter as raw bytes, so numeric ones are compared as hex
            // strings and NI as ASCII text.
            Assert.Equal("7F", Convert.ToHexString(peer.Parameters["ID"]));
            Assert.Equal("000000FFFFF7C000", Convert.ToHexString(peer.Parameters["CM"]));
            Assert.Equal("Quantix_GCS", Encoding.ASCII.GetString(peer.Parameters["NI"]));
            Assert.Equal(new byte[] { 2 }, peer.Parameters["AP"]);
            Assert.Equal(new byte[] { 5 }, peer.Parameters["HP"]);
            Assert.Equal(new byte[] { 0x40 }, peer.Parameters["TO"]);
            // The key is a placeholder, not hex, so the radio keeps its own.
            Assert.False(peer.Parameters.ContainsKey("KY"));
            // WR must be among the commands the monitor sent after its settings.
            Assert.Contains("WR", peer.AtCommands);
        }

        [Fact]
        public void TheChannelMaskIsSetAndReadThroughAtCm()
        {
            // The setter returns true and the 16-digit hex mask reaches the radio as eight bytes;
            // the getter reads back the same text.
            Assert.True(radioManager.SetCountryChannelMask("0000000000003FFF"));
            Assert.Equal("0000000000003FFF", Convert.ToHexString(peer.Parameters["CM"]));
            Assert.Equal("0000000000003FFF", radioManager.GetCountryChannelMask());
            // Restores the mask the monitor writes at start, checked by the first test, so the
            // order the tests run in does not matter.
            Assert.True(radioManager.SetCountryChannelMask("000000FFFFF7C000"));
        }

        [Fact]
        public void AHeartbeatFromAnUnknownAircraftRaisesItsAddition()
        {
            // The event fires on the monitor's thread; the blocking collection lets the test wait
            // for it with a timeout.
            var additions = new BlockingCollection<(string Name, string Json)>();
            VehicleAdditionDetectedByManager handler = (monitor, radio, name, json) => additions.Add((name, json));
            radioManager.VehicleAdditionDetected += handler;
            try
            {
                peer.Receive("0013A200AAAA0001", RadioPeer.Heartbeat("QTX-ADD", 0x0000FFFF));
                Assert.True(additions.TryTake(out var addition, 20000));
                Assert.Equal("QTX-ADD", addition.Name);
                Assert.Contains("\"vehicle_name\":\"QTX-ADD\"", addition.Json);
                Assert.Contains("\"remote_device_address64\":\"0013A200AAAA0001\"", addition.Json);
                Assert.Contains("\"wifi_ssid\":\"Quantix_AABBCC010203\"", addition.Json);
                // A second heartbeat of a known aircraft is no new addition.
                peer.Receive("0013A200AAAA0001", RadioPeer.Heartbeat("QTX-ADD", 0x0000FFFF));
                // One quiet second is taken to mean no second addition was raised.
                Assert.False(additions.TryTake(out _, 1000));
            }
            finally
            {
                radioManager.VehicleAdditionDetected -= handler;
            }
            // After the event, the vehicle manager must list the aircraft as well.
            WaitFor(() => vehicleManager.ListOfVehicles.Contains("QTX-ADD"), 20);
        }

        [Fact]
        public void EachMessageTypeDecodesIntoItsKeys()
        {
            // Each test uses its own address and name, so vehicles created by different tests
            // never mix.
            const string address = "0013A200AAAA0002";
            var vehicle = Appear(address, "QTX-DECODE");
            // Each entry is a frame made from a message id and payload, then one key and the
            // string that key must hold once the frame is decoded; frames are sent in order and
            // each is awaited for up to 10 s.
            var messages = new[]
            {
                (RadioPeer.Message(0x0202, 0x86, 0x07, 0x1F, 0x03, 0, 0, 0, 0, 0xD2, 0x04, 0x5C, 0x3D), "alt", "123.4"),
                (RadioPeer.Message(0x0203, new byte[43]), "current_picture_index", "0"),
                (RadioPeer.Message(0x0204, 0, 0, 0), "launch_ready", "true"),
                // An echo without its request is cleared at once; its message id stays until the next.
                (RadioPeer.Message(0x0205, 0x11), "message_id", "205"),
                (RadioPeer.Message(0x0206, 9, 0, 0, 0), "flight_processor_health", "9"),
                (RadioPeer.Message(0x0207, 1, 8, 0), "gps_invalid", "true"),
                (RadioPeer.Message(0x0208, Encoding.ASCII.GetBytes("1.3.0".PadRight(96, '\0'))), "software_installer_version", "1.3.0"),
                (RadioPeer.Message(0x0209, 0, 0, 0, 0, 87, 0, 0, 0, 0, 0, 0), "battery_capacity_pct", "87"),
                (RadioPeer.Message(0x0306, new byte[64]), "eng_gui_wind_speed", "0"),
                (RadioPeer.Message(0x030B, 0, 0, 0, 0, 0, 0, 0, 0, 0, 66), "batt_capacity_percent", "66"),
                (RadioPeer.Message(0x0501, new byte[32].Concat(new byte[] { 12 }).ToArray()), "gps_sv", "12"),
            };
            foreach (var (message, key, value) in messages)
            {
                peer.Receive(address, message);
                // Equals on the expected string means the decoded value must be a string, not a
                // number.
                WaitFor(() => value.Equals(vehicle.GetReceivedDataModelProperty(key)), 10);
            }
            // Only the leading digits are compared, so trailing digits of the float formatting do
            // not matter.
            Assert.Equal("30.0030438", ((string)vehicle.GetReceivedDataModelProperty("lat")).Substring(0, 10));
            Assert.Equal("90.0002", ((string)vehicle.GetReceivedDataModelProperty("heading")).Substring(0, 7));

            // A good magnetometer calibration: equal diagonal, small offsets.
            var matrix = new[] { 1f, 0, 0, 0, 1f, 0, 0, 0, 1f, 0.5f, -0.5f, 1f }.SelectMany(BitConverter.GetBytes).ToArray();
            peer.Receive(address, RadioPeer.Message(0x0316, matrix));
            // Here the decoded result is compared with the boolean true, not with a string.
            WaitFor(() => true.Equals(vehicle.GetReceivedDataModelProperty("magcal_result")), 10);
        }

        [Fact]
        public void AnEchoedShutdownIsClearedSoTheNextCommandGoesOut()
        {
            const string address = "0013A200AAAA0003";
            // Bound to this station: the low 32 bits of the local radio's address.
            var vehicle = Appear(address, "QTX-BOUND", 0x41B2C3D4);
            // Requesting shutdown makes the next command frame sent to this address carry 0xFF.
            vehicleManager.SetVehicleRequestedDataModelProperties("QTX-BOUND", new Dictionary<string, object> { { "shutdown", "true" } });
            Assert.Equal(0xFF, peer.NextCommandTo(address));
            // The 0x0205 frame echoing 0xFF clears the pending shutdown, which lets the land
            // command go out next.
            peer.Receive(address, RadioPeer.Message(0x0205, 0xFF));
            vehicleManager.SetVehicleRequestedDataModelProperties("QTX-BOUND", new Dictionary<string, object> { { "land_now", "true" } });
            // Polled because the command reaches the peer asynchronously; land_now goes out as
            // 0x44.
            WaitFor(() => peer.NextCommandTo(address) == 0x44, 10);
            // Echoed too, so that no command stays pending for the tests after.
            peer.Receive(address, RadioPeer.Message(0x0205, 0x44));
            // Once echoed, the request is removed from the vehicle's requested properties.
            WaitFor(() => vehicle.GetRequestedDataModelProperty("land_now") == null, 10);
        }

        [Fact]
        public void AnAircraftSilentFor30SecondsIsReportedAbsentUnlessBoundHere()
        {
            var removals = new BlockingCollection<string>();
            VehicleRemovalDetectedByManager handler = (monitor, radio, name) => removals.Add(name);
            radioManager.VehicleRemovalDetected += handler;
            try
            {
                // The bound vehicle appears first and sends nothing afterwards, so it stays silent
                // for the whole wait.
                Appear("0013A200AAAA0005", "QTX-STAY", 0x41B2C3D4);
                // The clock starts before QTX-SILENT appears, so the measured time includes its
                // Appear call.
                var watch = Stopwatch.StartNew();
                Appear("0013A200AAAA0004", "QTX-SILENT");
                string removed = null;
                // Removals of other names are skipped; a TryTake that times out after 45 s sets
                // removed to null and ends the loop, so the assertion below fails.
                while (removed != "QTX-SILENT" && removals.TryTake(out removed, 45000))
                {
                }
                Assert.Equal("QTX-SILENT", removed);
                // The bounds put the 30 s silence limit inside the range, with room for the
                // monitor's check interval.
                Assert.InRange(watch.Elapsed.TotalSeconds, 29, 45);
            }
            finally
            {
                radioManager.VehicleRemovalDetected -= handler;
            }
            // The removal event and the vehicle list must agree.
            Assert.DoesNotContain("QTX-SILENT", vehicleManager.ListOfVehicles);
            // One bound here stays, silent as it is.
            Assert.Contains("QTX-STAY", vehicleManager.ListOfVehicles);
        }
    }
}
