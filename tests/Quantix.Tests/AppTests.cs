/*
 * Drives the composed program from outside through its embedded web server, using HTTP gets and
 * posts on the app pages and the quantix API, and WebSocket clients on the main and engineering
 * pages. Next is the shared helper that reads socket frames until a text frame with the wanted cmd
 * arrives, and EngineeringSocketTests uses it too. The UI-control test initialises the host device
 * with a fresh root before posting. It then waits on a callback posted to the Android main looper,
 * so work already queued there has run before the panel's layout is read. The engineering test
 * uses the attached-radio fixture to make an aircraft heard. It watches the logger for the error
 * from a message without cmd before it logs an engineer in.
 */
using Android.App;
using Android.Views;
using Android.Widget;
using com.ixberel.pgcs.Quantix;
using com.ixberel.portable;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.gcs;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;

namespace Quantix.Tests
{
    /// <summary>
    /// The two web apps and their pages, served by the program's web server, and the controller on
    /// the main page's socket.
    /// </summary>
    public class AppTests
    {
        /// <summary>
        /// The next text message on the socket whose cmd is the one given.
        /// </summary>
        internal static JObject Next(WebSocketTests.Client page, string cmd)
        {
            // The loop has no bound of its own, so it returns only once a matching frame arrives.
            while (true)
            {
                var (opCode, payload) = page.Receive();
                // Opcode 1 is a WebSocket text frame, so other frames are skipped. Text frames are
                // skipped too when their cmd differs or is missing, because the string cast of a
                // missing key gives null.
                if (opCode == 1 && (string)JObject.Parse(payload)["cmd"] == cmd)
                {
                    return JObject.Parse(payload);
                }
            }
        }

        [Fact]
        public void BothAppsAreUnpackedWhenTheServerFirstRunsAndTheirPagesServed()
        {
            // Each page body must contain its app's socket path under /av.ews.ws/. These are the
            // paths the socket tests below open, without that prefix.
            var main = Http.Get("/av.pgcs.boomerang/index.html");
            Assert.Contains("200 OK", main.Head);
            Assert.Contains("/av.ews.ws/av.pgcs.boomerang/boom/", main.Body);

            var engineering = Http.Get("/av.pgcs.quantix/pgcs_eng/pgcs_eng.html");
            Assert.Contains("200 OK", engineering.Head);
            Assert.Contains("/av.ews.ws/av.pgcs.quantix/pgcs_eng/", engineering.Body);
        }

        [Fact]
        public void TheUiControlApiMovesTheAppsPanelAsTheHostDeviceLaysItOut()
        {
            // The cast to the concrete HostDevice is needed for Init, which gets a new Activity
            // and a root that fills its parent. The panel is the UiControl of the one
            // BoomEngGUIApp, and Single throws if there are none or several.
            var hostDevice = (HostDevice)Composition.Container.GetInstance<IHostDevice>();
            var root = new FrameLayout(Application.Context) { LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent) };
            hostDevice.Init(new Activity(), root);
            var panel = (UiControl)Composition.Container.GetInstance<IApplicationManager>().Applications.OfType<BoomEngGUIApp>().Single().UiControl;

            // The API takes every number as a string, and dock none lets the four pixel values
            // place the panel at 400x300, 20 from the left and 10 from the top.
            var set = Http.Post("/av.pgcs.quantix/api/", "{\"cmd\":\"set_ui_control_parms\",\"dock\":\"none\",\"width_pixels\":\"400\",\"height_pixels\":\"300\",\"left_pixels\":\"20\",\"top_pixels\":\"10\"}");
            Assert.Contains("200 OK", set.Head);
            // The layout may be applied on the UI thread after the POST returns. Posting done.Set
            // to the main looper and waiting up to 15 s lets the work queued ahead of it run
            // first.
            var done = new ManualResetEventSlim();
            new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(done.Set);
            Assert.True(done.Wait(TimeSpan.FromSeconds(15)));
            var layout = (FrameLayout.LayoutParams)panel.NativeView.LayoutParameters;
            // The margins carry the left and top offsets, and the layout's width and height carry
            // the size.
            Assert.Equal((20, 10, 400, 300), (layout.LeftMargin, layout.TopMargin, layout.Width, layout.Height));

            // Reading back also gives the parent size, 1280x800, with dock in upper case and
            // visible as the string True. JToken.EqualityComparer compares the objects deeply and
            // by property name, so the order of properties does not matter.
            var parms = JObject.Parse(Http.Post("/av.pgcs.quantix/api/", "{\"cmd\":\"get_ui_control_parms\"}").Body);
            Assert.Equal(JObject.Parse("{ \"visible\": \"True\", \"dock\": \"NONE\", \"parent_height_pixels\": \"800\", \"parent_width_pixels\": \"1280\"," +
                                       " \"width_pixels\": \"400\", \"height_pixels\": \"300\", \"top_pixels\": \"10\", \"left_pixels\": \"20\" }"), parms, JToken.EqualityComparer);
        }

        [Fact]
        public void TheVehicleListArrivesOverTheMainPagesSocket()
        {
            // Disposing the client at the end of the using block closes the socket.
            using (var page = new WebSocketTests.Client("/av.pgcs.boomerang/boom/"))
            {
                var list = Next(page, "vehicle-list");
                var vehicleManager = Composition.Container.GetInstance<IVehicleManager>();
                // The property names of data_model must equal the vehicle manager's list, element
                // by element and in the same order.
                Assert.Equal(vehicleManager.ListOfVehicles, ((JObject)list["data_model"]).Properties().Select(vehicle => vehicle.Name));
            }
        }
    }

    /// <summary>
    /// The engineering page's socket, with an aircraft heard on the attached radio.
    /// </summary>
    public class EngineeringSocketTests : IClassFixture<AttachedRadio>
    {
        /// <summary>
        /// The radio peer comes from the shared AttachedRadio fixture. The test feeds frames in
        /// through it and checks the AT commands it received.
        /// </summary>
        private readonly RadioPeer peer;

        public EngineeringSocketTests(AttachedRadio radio)
        {
            peer = radio.Peer;
        }

        [Fact]
        public void WithoutAnEngineerAClickIsDroppedAndAMessageWithoutCmdIsLoggedAndIgnored()
        {
            var controller = (EngGUIController)Composition.Container.GetInstance<IAppController>();
            var vehicleManager = Composition.Container.GetInstance<IVehicleManager>();
            var radioManager = (BoomRadioManager)Composition.Container.GetInstance<IRadioManager>();
            // The test waits until the peer has received AC and exactly one radio is counted, so
            // the radio is up before the heartbeat is fed in.
            RadioTests.WaitFor(() => peer.AtCommands.Contains("AC") && radioManager.GetRadioCount() == 1, 20);
            // The test waits up to 20 s for the heartbeat from the peer to bring the vehicle
            // QTX-ENG into the vehicle manager.
            peer.Receive("0013A200AAAA0010", RadioPeer.Heartbeat("QTX-ENG", 0x0000FFFF));
            RadioTests.WaitFor(() => vehicleManager.GetVehicle("QTX-ENG") != null, 20);
            var vehicle = vehicleManager.GetVehicle("QTX-ENG");
            // Every log message is collected so the test can find the exception logged for the
            // message without cmd. The handler is removed in finally so later tests do not keep
            // adding to it.
            var logged = new BlockingCollection<string>();
            OnMessageHandler handler = logged.Add;
            Logger.Instance.OnMessage += handler;
            using (var page = new WebSocketTests.Client("/av.pgcs.quantix/pgcs_eng/"))
            {
                try
                {
                    // The engineering socket lists its vehicles under vehicles_eng, and each entry
                    // has a vehicle_name.
                    var list = AppTests.Next(page, "vehicle-list");
                    Assert.Contains(list["vehicles_eng"], entry => (string)entry["vehicle_name"] == "QTX-ENG");

                    const string click = "{\"cmd\":\"click\",\"button\":\"preflight\",\"vehicle_name\":\"QTX-ENG\"}";
                    // This click is sent while no engineer is logged in, and the message after it
                    // has no cmd.
                    page.Send(click);
                    page.Send("{\"button\":\"preflight\"}");
                    string message;
                    // The loop drains log messages until one mentions KeyNotFoundException, or
                    // until 10 s pass with none and message stays null. Waiting for the second
                    // message's error gives the click, which was sent first, time to be handled
                    // before the null check below.
                    while (logged.TryTake(out message, 10000) && !message.Contains("KeyNotFoundException"))
                    {
                    }
                    // The logged exception names the missing key in quotes.
                    Assert.Contains("'cmd'", message);
                    Assert.Null(vehicle.GetRequestedDataModelProperty("preflight"));

                    // Logged in, the same click on the same socket reaches the aircraft.
                    controller.EngineeringUserLoggedIn = true;
                    page.Send(click);
                    // The requested preflight property becomes the string true once the click
                    // reaches the vehicle.
                    RadioTests.WaitFor(() => "true".Equals(vehicle.GetRequestedDataModelProperty("preflight")), 10);
                }
                finally
                {
                    // This reset runs even when an assertion above throws, so other tests start
                    // with no engineer logged in.
                    controller.EngineeringUserLoggedIn = false;
                    Logger.Instance.OnMessage -= handler;
                }
            }
        }
    }
}
