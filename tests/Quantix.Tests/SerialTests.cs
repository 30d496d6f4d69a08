/*
 * Checks that a device entry in QUANTIX_USB_DEVICES becomes an IAvSerialPort whose bytes travel
 * over TCP to a listener the test owns, and that clearing the entry removes the port again. The
 * test pauses the vehicle manager, subscribes to the port manager's added and removed events,
 * publishes the listener's port, then opens the port, exchanges data both ways and finally
 * detaches.
 */
using com.ixberel.portable;
using com.ixberel.portable.serial;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Quantix.Tests
{
    public class SerialTests
    {
        [Fact]
        public void AnAttachedFtdiAdapterBecomesAPortThatCarriesBytesBothWaysUntilDetached()
        {
            // The test plays the radio behind the adapter: the stand-in carries its bulk data over TCP.
            // The vehicle stack, which would open the port as its radio, is stopped meanwhile.
            var vehicleManager = Composition.Container.GetInstance<com.ixberel.portable.gcs.IVehicleManager>();
            vehicleManager.Run = false;
            // Port 0 lets the system pick a free port, read back from LocalEndpoint when the
            // device entry is built.
            var radio = new TcpListener(IPAddress.Loopback, 0);
            radio.Start();
            var manager = Composition.Container.GetInstance<IAvSerialPortManager>();
            IAvSerialPort port = null;
            var added = new ManualResetEventSlim();
            var removed = new ManualResetEventSlim();
            // Both handlers are subscribed before the variables are set, so the added event cannot
            // be missed.
            manager.serialPortAdded += p => { port = p; added.Set(); };
            // Only the removal of the port captured on addition counts.
            manager.serialPortRemoved += p => { if (p == port) removed.Set(); };

            Environment.SetEnvironmentVariable("QUANTIX_USB_PERMISSION", "granted");
            Environment.SetEnvironmentVariable("QUANTIX_USB_DEVICES", "0403:6001@127.0.0.1:" + ((IPEndPoint)radio.LocalEndpoint).Port);
            try
            {
                Assert.True(added.Wait(TimeSpan.FromSeconds(15)), "The attached adapter did not become a port.");
                Assert.Same(port, manager.GetPort(port.Name));
                // Opening the port connects it to the listener, whose pending connection
                // AcceptTcpClient then takes.
                port.Open();
                using (var peer = radio.AcceptTcpClient())
                {
                    var stream = peer.GetStream();
                    // A port that sends nothing fails the read after 5 s instead of hanging the
                    // test.
                    stream.ReadTimeout = 5000;
                    // A one-byte write is as good as any other, and is not taken for a failure.
                    var log = new List<string>();
                    OnMessageHandler logged = message => { lock (log) log.Add(message); };
                    Logger.Instance.OnMessage += logged;
                    port.Write(new byte[] { 0x7E }, 0, 1);
                    port.WriteLine("PING");
                    var received = new byte[6];
                    // TCP may deliver the six bytes, 0x7E then "PING\n", in pieces, so reads
                    // repeat until all have arrived.
                    for (int count = 0; count < received.Length;)
                    {
                        count += stream.Read(received, count, received.Length - count);
                    }
                    // The handler is removed before the checks, so later log lines do not affect
                    // them.
                    Logger.Instance.OnMessage -= logged;
                    Assert.Equal("~PING\n", Encoding.ASCII.GetString(received));
                    lock (log) Assert.DoesNotContain(log, message => message.Contains("Failed write"));

                    stream.Write(Encoding.ASCII.GetBytes("PONG\n"));
                    // The newline is stripped from the line that ReadLine returns.
                    Assert.Equal("PONG", port.ReadLine());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("QUANTIX_USB_DEVICES", null);
                radio.Stop();
            }
            // Clearing the device entry must raise the removed event within 15 s and drop the port
            // from the manager.
            Assert.True(removed.Wait(TimeSpan.FromSeconds(15)), "The detached adapter's port was not removed.");
            Assert.Null(manager.GetPort(port.Name));
            port.Close();
            vehicleManager.Run = true;
        }
    }
}
