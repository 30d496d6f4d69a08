/*
 * Composes the program from the core and controller assemblies, starts its web server on a free
 * port, and uses a simulated radio, attached as a USB device, to take one aircraft through
 * binding, a battery report and a return-to-home command. Environment variables set before
 * composition decide where the program stores data and which outside servers and USB devices it
 * sees. Each step waits on state the program exposes rather than on fixed sleeps.
 */
using com.ixberel.pgcs.Quantix;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.EmbeddedWebServer;
using com.ixberel.portable.gcs;
using com.ixberel.portable.mef;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Quantix.Tests
{
    public class BoomTests
    {
        /// <summary>
        /// Checks the condition every 50 ms and fails the test once 20 seconds pass with it still
        /// false; a condition that holds at once returns without waiting.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 20, "timed out");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void ComposedWithTheCoreTheBoomControllerRunsAndItsVehicleFlies()
        {
            // Nothing here reaches out: the program's files go to a fresh folder, its outside
            // servers to a closed port on this machine.
            var data = Directory.CreateTempSubdirectory("quantix-boom-").FullName;
            // Removal runs only when the process exits, so the folder stays for the rest of the
            // test run.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(data, true);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            foreach (var setting in new[] { "INTERNET_PROBE", "ARCGIS_TOKEN", "ARCGIS_TILE", "ARCGIS_EXPORT", "ARCGIS_GEOCODE", "OSM_TILE", "DTED" })
            {
                Environment.SetEnvironmentVariable("QUANTIX_" + setting + "_URL", "http://127.0.0.1:9/");
            }

            Assert.True(new com.ixberel.portable.mef.Mef2Builder(new List<Assembly> { typeof(ControllerBase).Assembly, typeof(Controller).Assembly }).ComposeAllParts());
            var controller = EwsComposer.Container.GetInstance<IAppController>();
            Assert.IsType<Controller>(controller);
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            // Binding port 0 makes the system pick a free port, which is released again so the web
            // server can take it.
            EwsComposer.WebServer.TcpListeningPort = (ushort)((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            EwsComposer.WebServer.Run = true;
            Assert.True(controller.Run);

            using (var radio = new RadioPeer())
            {
                Environment.SetEnvironmentVariable("QUANTIX_USB_PERMISSION", "granted");
                Environment.SetEnvironmentVariable("QUANTIX_USB_DEVICES", "0403:6001@127.0.0.1:" + radio.Port);
                // Waits until the peer has received the AC command from the program, the sign used
                // here that the device was picked up.
                WaitFor(() => radio.AtCommands.Contains("AC"));

                const string address = "0013A200CCCC0001";
                var vehicleManager = EwsComposer.Container.GetInstance<IVehicleManager>();
                // Bound to this station: the low 32 bits of the local radio's address.
                WaitFor(() =>
                {
                    radio.Receive(address, RadioPeer.Heartbeat("BOOM-1", 0x41B2C3D4));
                    Thread.Sleep(200);
                    // A heartbeat goes out every 200 ms until the vehicle exists and its model
                    // counts exactly two messages received; the pattern match is false for null.
                    return vehicleManager.GetVehicle("BOOM-1")?.GetReceivedDataModelProperty("messages_received") is "2";
                });
                var vehicle = vehicleManager.GetVehicle("BOOM-1");
                Assert.IsType<BoomVehicle>(vehicle);
                radio.Receive(address, RadioPeer.Message(0x0209, 0, 0, 0, 0, 87, 0, 0, 0, 0, 0, 0));
                WaitFor(() => "87".Equals(vehicle.GetReceivedDataModelProperty("battery_capacity_pct")));

                vehicleManager.SetVehicleRequestedDataModelProperties("BOOM-1", new Dictionary<string, object> { { "return_to_home", "true" } });
                // The requested property has to become command 0x22 sent to this address.
                WaitFor(() => radio.NextCommandTo(address) == 0x22);
                // Cleared before the peer is disposed at the end of the using block.
                Environment.SetEnvironmentVariable("QUANTIX_USB_DEVICES", null);
            }
            EwsComposer.OnAppClosing();
        }
    }
}
