/*
 * Drives aircraft through the program over a simulated radio and its web pages. Each test makes
 * its own aircraft appear under its own address and name by sending heartbeats, then checks the
 * data model, the frames the program transmits back, and what the engineering and main pages show
 * over WebSocket. The radio and storage fixtures are shared by the whole class, so aircraft from
 * earlier tests stay known. A test that logs the engineering user in logs it out again in a
 * finally block.
 */
using com.ixberel.pgcs.Quantix;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.boom.vehicle;
using com.ixberel.portable.gcs;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Quantix.Tests
{
    /// <summary>
    /// Aircraft heard on the attached radio, through the program's vehicle creator, the
    /// engineering controller and both pages.
    /// </summary>
    public class AircraftTests : IClassFixture<AttachedRadio>, IClassFixture<InternalStorage>
    {
        /// <summary>
        /// A heartbeat naming this id leaves the aircraft bound to this station, as the binding
        /// test checks; 0x0000FFFF leaves it unbound.
        /// </summary>
        private const uint BoundHere = 0x41B2C3D4;
        private readonly RadioPeer peer;
        private readonly InternalStorage internalStorage;
        /// <summary>
        /// The cast fails unless the composed controller is the engineering one.
        /// </summary>
        private readonly EngGUIController controller = (EngGUIController)Composition.Container.GetInstance<IAppController>();
        private readonly IVehicleManager vehicleManager = Composition.Container.GetInstance<IVehicleManager>();

        public AircraftTests(AttachedRadio radio, InternalStorage internalStorage)
        {
            peer = radio.Peer;
            this.internalStorage = internalStorage;
            var radioManager = (BoomRadioManager)Composition.Container.GetInstance<IRadioManager>();
            // Runs before each test: the radio must have had its AC command and be the only radio
            // the manager counts.
            RadioTests.WaitFor(() => peer.AtCommands.Contains("AC") && radioManager.GetRadioCount() == 1, 20);
        }

        /// <summary>
        /// Sends a heartbeat every 200 ms until the vehicle is known and its messages_received
        /// reads anything other than "1" (null passes too), then returns that vehicle; the
        /// 20-second bound comes from WaitFor.
        /// </summary>
        private IVehicle Appear(string address, string name, uint boundTo)
        {
            RadioTests.WaitFor(() =>
            {
                peer.Receive(address, RadioPeer.Heartbeat(name, boundTo));
                System.Threading.Thread.Sleep(200);
                var heard = vehicleManager.GetVehicle(name);
                return heard != null && !"1".Equals(heard.GetReceivedDataModelProperty("messages_received"));
            }, 20);
            return vehicleManager.GetVehicle(name);
        }

        private static WebSocketTests.Client EngineeringPage() => new WebSocketTests.Client("/av.pgcs.quantix/pgcs_eng/");

        /// <summary>
        /// The engineering page shows the status of the selected aircraft.
        /// </summary>
        private static void SelectedOn(WebSocketTests.Client engineering, string name)
        {
            // Each vehicle-status frame carries the status as a JSON string that is parsed again.
            // Frames for other aircraft are skipped, and the loop has no bound of its own.
            while ((string)JObject.Parse((string)AppTests.Next(engineering, "vehicle-status")["vehicle-status"])["vehicle_name"] != name)
            {
            }
        }

        [Fact]
        public void AnAircraftFillsItsModelAndBothPagesEverySecond()
        {
            const string address = "0013A200BBBB0001";
            var vehicle = Appear(address, "QTX-AIR1", 0x0000FFFF);
            Assert.IsType<BoomEngGuiVehicle>(vehicle);
            // The wait below holds until the model shows the altitude 123.4 taken from this
            // location message.
            peer.Receive(address, RadioPeer.Message(0x0202, 0x86, 0x07, 0x1F, 0x03, 0, 0, 0, 0, 0xD2, 0x04, 0, 0));
            RadioTests.WaitFor(() => "123.4".Equals(vehicle.GetReceivedDataModelProperty("alt")), 10);

            controller.EngineeringUserLoggedIn = true;
            try
            {
                using (var engineering = EngineeringPage())
                using (var main = new WebSocketTests.Client("/av.pgcs.boomerang/boom/"))
                {
                    engineering.Send("{\"cmd\":\"select_vehicle\",\"vehicle_name\":\"QTX-AIR1\"}");
                    Assert.Contains(AppTests.Next(engineering, "vehicle-list")["vehicles_eng"], entry => (string)entry["vehicle_name"] == "QTX-AIR1");
                    // The stopwatch starts before the first status frame and is read after the
                    // second, so the 0.5 to 2.5 s range checks an update about once a second.
                    var watch = Stopwatch.StartNew();
                    var status = AppTests.Next(engineering, "vehicle-status");
                    Assert.Equal("123.4", (string)JObject.Parse((string)status["vehicle-status"])["alt"]);
                    AppTests.Next(engineering, "vehicle-status");
                    Assert.InRange(watch.Elapsed.TotalSeconds, 0.5, 2.5);

                    // The main page keys its data_model by vehicle name.
                    Assert.NotNull(AppTests.Next(main, "vehicle-list")["data_model"]["QTX-AIR1"]);
                    Assert.Equal("QTX-AIR1", (string)AppTests.Next(main, "vehicle-status")["data_model"]["vehicle_name"]);
                }
            }
            finally
            {
                controller.EngineeringUserLoggedIn = false;
            }

            // The flight data recording holds each message after its first 5 bytes, with time and length.
            var recording = Directory.GetFiles(Path.Combine(internalStorage.QuantixFolder, "temp"), "QTX-AIR1_*.dat").Single();
            var bytes = File.ReadAllBytes(recording);
            var lengths = new System.Collections.Generic.List<int>();
            // Each record is 6 header bytes plus its body, with the body length as a UInt16 at
            // offset 4. For example, a 44-byte heartbeat at offset 0 puts the next record at 50.
            // The step reads lengths[^1] only after the body has added that length.
            for (var at = 0; at < bytes.Length; at += 6 + lengths[^1])
            {
                lengths.Add(BitConverter.ToUInt16(bytes, at + 4));
            }
            // Heartbeats (44 bytes after the header), the location (14) and the radio's signal records (3).
            Assert.Contains(44, lengths);
            Assert.Contains(14, lengths);
            Assert.Contains(3, lengths);
        }

        [Fact]
        public void AnEngineersLaunchIsSentUntilEchoedAndTheMainPageReachesTheSelectedAircraft()
        {
            const string address = "0013A200BBBB0002";
            var vehicle = Appear(address, "QTX-AIR2", BoundHere);
            controller.EngineeringUserLoggedIn = true;
            controller.LoadMissionSet = false;
            try
            {
                using (var engineering = EngineeringPage())
                {
                    engineering.Send("{\"cmd\":\"click\",\"button\":\"launch\",\"vehicle_name\":\"QTX-AIR2\"}");
                    // The mission goes before the first launch, and is sent again until echoed.
                    Assert.Equal(0x66, peer.NextCommandTo(address));
                    Assert.Equal(0x66, peer.NextCommandTo(address));
                    // A 0x0205 message carrying a command id is the echo that stops that command
                    // being resent.
                    peer.Receive(address, RadioPeer.Message(0x0205, 0x66));
                    RadioTests.WaitFor(() => peer.NextCommandTo(address) == 0x11, 10);
                    peer.Receive(address, RadioPeer.Message(0x0205, 0x11));
                    // The requested launch property clears once its command is echoed.
                    RadioTests.WaitFor(() => vehicle.GetRequestedDataModelProperty("launch") == null, 10);

                    // A second launch sends no mission.
                    engineering.Send("{\"cmd\":\"click\",\"button\":\"launch\",\"vehicle_name\":\"QTX-AIR2\"}");
                    // Here the very next command must be 0x11, with no 0x66 before it.
                    Assert.Equal(0x11, peer.NextCommandTo(address));
                    peer.Receive(address, RadioPeer.Message(0x0205, 0x11));
                    RadioTests.WaitFor(() => vehicle.GetRequestedDataModelProperty("launch") == null, 10);

                    // An argument typed with a decimal point does not stop the commands.
                    engineering.Send("{\"cmd\":\"click\",\"button\":\"servo_cmd\",\"vehicle_name\":\"QTX-AIR2\",\"arg0\":\"1.5\"}");
                    // Other frames keep coming, so the wait for the command is bounded from outside.
                    Assert.True(System.Threading.Tasks.Task.Run(() => RadioTests.WaitFor(() => peer.NextCommandTo(address) == 0x70, 10)).Wait(30000));
                    peer.Receive(address, RadioPeer.Message(0x0205, 0x70));
                    RadioTests.WaitFor(() => vehicle.GetRequestedDataModelProperty("servo_cmd") == null, 10);
                    // Selecting the aircraft here gives the main page's land_now, which names no
                    // vehicle, the aircraft it must reach after logout.
                    engineering.Send("{\"cmd\":\"select_vehicle\",\"vehicle_name\":\"QTX-AIR2\"}");
                    SelectedOn(engineering, "QTX-AIR2");
                }
            }
            finally
            {
                controller.EngineeringUserLoggedIn = false;
            }

            using (var main = new WebSocketTests.Client("/av.pgcs.boomerang/boom/"))
            {
                main.Send("{\"cmd\":\"click\",\"button\":\"land_now\"}");
                // The land_now click must produce command 0x44 to this aircraft.
                RadioTests.WaitFor(() => peer.NextCommandTo(address) == 0x44, 10);
                peer.Receive(address, RadioPeer.Message(0x0205, 0x44));
            }
        }

        [Fact]
        public void BindingSendsGcsHeartbeatsAndTheBoundStateFollowsTheAircraft()
        {
            const string address = "0013A200BBBB0003";
            var vehicle = Appear(address, "QTX-AIR3", 0x0000FFFF);
            Assert.Equal("UNBOUND", vehicle.GetReceivedDataModelProperty("vehicle_bound_state"));
            using (var main = new WebSocketTests.Client("/av.pgcs.boomerang/boom/"))
            {
                main.Send("{\"cmd\":\"click\",\"button\":\"bind_to_vehicle\",\"vehicle_name\":\"QTX-AIR3\"}");
                // GCS heartbeats: header FE F7 00 01 01 01 01.
                RadioTests.WaitFor(() => peer.Transmitted.TryTake(out var sent, 2000) && sent.Address64 == address && sent.Data.SequenceEqual(new byte[] { 0xFE, 0xF7, 0, 1, 1, 1, 1 }), 10);
                peer.Receive(address, RadioPeer.Heartbeat("QTX-AIR3", BoundHere));
                // The state moves on from UNBOUND only after the heartbeat naming BoundHere.
                RadioTests.WaitFor(() => "BOUND_TO_THIS_GCS".Equals(vehicle.GetReceivedDataModelProperty("vehicle_bound_state")), 10);
            }
        }

        [Fact]
        public void AnEngineeringMessageReachesTheEngineeringPageAsBinary()
        {
            const string address = "0013A200BBBB0004";
            Appear(address, "QTX-AIR4", 0x0000FFFF);
            controller.EngineeringUserLoggedIn = true;
            try
            {
                using (var engineering = EngineeringPage())
                {
                    engineering.Send("{\"cmd\":\"select_vehicle\",\"vehicle_name\":\"QTX-AIR4\"}");
                    SelectedOn(engineering, "QTX-AIR4");
                    // The id 0x0250 is expected to arrive low byte first, as 'P' (0x50) and then
                    // 0x02, ahead of the ASCII body.
                    peer.Receive(address, RadioPeer.Message(0x0250, Encoding.ASCII.GetBytes("ENGDATA")));
                    (int OpCode, string Payload) frame;
                    // Opcode 2 marks a binary WebSocket frame; the text frames that keep arriving
                    // are skipped.
                    do
                    {
                        frame = engineering.Receive();
                    }
                    while (frame.OpCode != 2);
                    // Everything after the 5-byte header: the message id, then the body.
                    Assert.Equal("P\u0002ENGDATA", frame.Payload);
                }
            }
            finally
            {
                controller.EngineeringUserLoggedIn = false;
            }
        }
    }
}
