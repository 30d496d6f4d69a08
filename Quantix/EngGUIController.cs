/*
 * Relays data between the vehicle manager and the engineering GUI page over web sockets. When Run
 * is set true, two background tasks start and share one cancellation token: one pushes the vehicle
 * list and the selected vehicle's status each second, and the other drains a byte queue into the
 * XBee socket. SocketEventHandler stores the main page's sockets as XBee or Wi-Fi by their
 * protocol as they open and close. It passes incoming commands to ProcessMainAppMessage, which
 * acts on them only once an engineering user is logged in. mainAppLock guards the socket fields
 * and the send methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

using com.ixberel.portable.application.framework;
using com.ixberel.portable.gcs;
using com.ixberel.portable;
using com.ixberel.pgcs.FlightPlanManager;
using com.ixberel.portable.EmbeddedWebServer;
using com.ixberel.portable.pgcs;
using com.ixberel.portable.storage.native;
using com.ixberel.portable.sockets;
using Newtonsoft.Json.Serialization;
using com.ixberel.portable.mef;
using com.ixberel.portable.ftp;
using com.ixberel.portable.wifi;

namespace com.ixberel.pgcs.Quantix
{
    public class EngGUIController : ControllerBase
    {
        private const string TAG = "EngGUIController";

        private const int WIFI_MONITORING_PORT = 3000;
        private const string UI_CONTROL = "UiControl";
        private const int UI_UPDATE_WAIT = 1000;

        /// <summary>
        /// Set in the constructor to the application whose home page ends with the engineering
        /// page; socket events are matched against its WebSocketUrl.
        /// </summary>
        internal readonly IApplication engGUIMainApp;
        private readonly IUDPSocketManager udpSocketManager;
        private IWebSocket webSocketWifi;
        private IWebSocket webSocketXBee;

        public bool EngineeringUserLoggedIn { get; set; }

        private readonly object mainAppLock = new object();
		/// <summary>
		/// Created anew each time Run is set true; byte messages wait here until the sender task
		/// forwards them.
		/// </summary>
		private ConcurrentQueue<byte[]> messageQueue;		// FIFO queue
		/// <summary>
		/// When more than this many are waiting, the sender task discards the whole queue rather
		/// than sending the backlog.
		/// </summary>
		private const int MESSAGE_QUEUE_MAX = 20;		// Max number of messages to hold in queue 

        public EngGUIController(IApplicationManager applicationManager, IWebSocketManager webSocketManager, com.ixberel.pgcs.IStorageManager storageManager, IVehicleManager vehicleManager, IHostDevice hostDevice, IMaptileProviderManager maptileProviderManager, IDtedProvider dtedProvider, IContingencyAnnotator contingencyAnnotator, ICryptoManager cryptoManager, IGeoCodec geoCodec, IUDPSocketManager udpSocketManager, IWifiManager wifiManager, IFtpManager ftpManager)
            : base(applicationManager, webSocketManager, storageManager, vehicleManager, hostDevice, maptileProviderManager, dtedProvider, contingencyAnnotator, cryptoManager, geoCodec, wifiManager, ftpManager)
        {
            this.udpSocketManager = udpSocketManager;
            EngineeringUserLoggedIn = false;

            // If several applications match, the last one wins; if none match, engGUIMainApp stays
            // null.
            foreach (IApplication app in applications)
            {
                if (app.HomePageUrl.EndsWith(BoomEngGUIApp.ENG_GUI_MAIN_APP_PAGE))
                {
                    engGUIMainApp = app;
                }
            }
        }

        public override bool Run
        {
            get => run;
            set => SetRun(value);
        }

        private void SetRun(bool value)
        {
            base.Run = value;

            if (value)
            {
                // Started
                messageQueue = new ConcurrentQueue<byte[]>();
            	// Subscribed on start and removed on stop, so drives granted write access are only
            	// scanned while running.
            	storageManager.NativeFileSystem.permissionGranted += OnPermissionGranted;
            	// A fresh token source for each start; cancelling it on stop ends both tasks
            	// below.
            	cancellationTokenSource = new CancellationTokenSource();
            	var cancellationToken = cancellationTokenSource.Token;
                // Create a new thread which will pass all messages to the UI
                Task.Factory.StartNew(() => PushVehicleStatusToUi(cancellationToken), cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                // Create a thread which will pull messages from the queue and send to ground station
                // This way we don't slow down if we can't send
                Task.Factory.StartNew(() =>
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
						try
						{ 
							// Wait if empty  
							if(messageQueue.IsEmpty)
							{
								// Polls every 10 ms while empty; WaitOne returns early once
								// cancellation is signalled, so the loop exits promptly.
								cancellationToken.WaitHandle.WaitOne(10);
							}
							else
							{
								byte[] m; 

								// Dump if too long
								if(messageQueue.Count > MESSAGE_QUEUE_MAX)
								{
									Logger.Instance.LogMessage("EngGUIControllerDumping message queue.");
									while(!messageQueue.IsEmpty) 
									{
										messageQueue.TryDequeue(out m); // Dump them
									} 
								}
								else 
								{
									if(messageQueue.TryDequeue(out m)) 
									{
                                        // If the XBee socket has closed since the message was
                                        // queued, the null-conditional drops the message.
                                        webSocketXBee?.SendBytes(m);
                                    }
								} 
							}
						}
						catch (Exception e)
						{
							// Exceptions are logged and the loop continues, so one failed send
							// does not stop the task.
							Logger.Instance.LogException(e);
						}
					}
                });
            }
            else
            {
                // Cancelling stops both background tasks; the queue is left as is until the next
                // start replaces it.
                cancellationTokenSource.Cancel();
            	storageManager.NativeFileSystem.permissionGranted -= OnPermissionGranted;
            }
        }

        public void OnPermissionGranted(INativeDrive nativeDrive, string path, Permissions permissions)
        {
            try
            {
                // Drives with no more than 1000000 free space, or without write permission, are
                // ignored.
                if (nativeDrive.FreeSpace > 1000000L && permissions.HasFlag(Permissions.WRITE))
                {
                    // A card that has become writable is searched for its flight histories.
                    LoadFlightHistories(nativeDrive);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.LogException(e);
            }
        }

        public bool SendMessageToEngGUIApplication(string message, string vehicleName)
        {
            // Messages pass only when vehicleName is null or names the selected vehicle;
            // otherwise, or with no XBee socket, false is returned and nothing is sent.
            lock (mainAppLock)
            {
                if (webSocketXBee != null)
                {
                    if (vehicleName == null || vehicleName.Equals(appVehicleManager.SelectedVehicleName))
                    {
                        // Text messages go out directly on the socket, unlike byte messages, which
                        // are queued for the sender task.
                        webSocketXBee.Send(message);
                        return true;
                    }
                }
                return false;
            }
        }

        public bool SendMessageToEngGUIApplication(byte[] message, string vehicleName)
        {
            lock (mainAppLock)
            {
                if (webSocketXBee != null)
                {
                    if (vehicleName == null || vehicleName.Equals(appVehicleManager.SelectedVehicleName))
                    {
                        // Queued instead of sent, so the caller is not held up by a slow socket;
                        // true means only that the message was enqueued.
                        messageQueue.Enqueue(message);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Builds, for example,
        /// {"cmd":"vehicle-list","vehicles_eng":[{"vehicle_name":"A","vehicle_bound_state":"..."}]};
        /// vehicles with no received data model are left out, and a null vehicle list gives an
        /// empty array.
        /// </summary>
        private string GetListOfVehiclesJson()
        {
            var root = new JObject();
            var vehicles = new JArray();
            if (vehicleManager.ListOfVehicles != null)
            {
                foreach (var vehicleName in vehicleManager.ListOfVehicles)
                {
                    var model = vehicleManager.GetReceivedDataModelProperties(vehicleName);
                    if (model != null)
                    {
                        var state = new JObject { { "vehicle_name", vehicleName } };
                        if (model.TryGetValue("vehicle_bound_state", out var value))
                        {
                            state["vehicle_bound_state"] = (string)value;
                        }
                        else
                        {
                            // Vehicles that have not reported a bound state are listed as
                            // TO_BE_SNAGGED.
                            state["vehicle_bound_state"] = BoundState.TO_BE_SNAGGED.ToString();
                        }
                        vehicles.Add(state);
                    }
                }
            }
            root["cmd"] = "vehicle-list";
            root["vehicles_eng"] = vehicles;

            return root.ToString();
        }

        /// <summary>
        /// Send vehicle status in fixed intervals (UI_UPDATE_WAIT).
        /// The vehicle status is sent only if there is a vehicle selected. Then send the selected vehicle information.
        /// </summary>
        private void PushVehicleStatusToUi(CancellationToken cancellationToken)
        {
            // WaitOne returns false after each 1000 ms timeout and true once cancelled, so the
            // loop runs once per second until Run is set false.
            while (!cancellationToken.WaitHandle.WaitOne(UI_UPDATE_WAIT))
            {
                try
                {
                    // The send methods take mainAppLock again, and a C# lock is reentrant on the
                    // same thread, so this does not deadlock; the list and the status go out as a
                    // pair with no socket change between them.
                    lock (mainAppLock)
                    {
                        SendMessageToEngGUIApplication(GetListOfVehiclesJson(), null);
                        // Send event only if the vehicle is selected, because we don't know which vehicle is selected otherwise.
                        if (!string.IsNullOrEmpty(appVehicleManager.SelectedVehicleName))
                        {
                            var vehicleStatus = PrepareVehicleStatusMessageForUi();
                            if (!string.IsNullOrEmpty(vehicleStatus))
                            {
                                SendMessageToEngGUIApplication(vehicleStatus, null);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.LogException(e);
                }
            }
        }

        private string PrepareVehicleStatusMessageForUi()
        {

            // Stays null when no vehicle is selected or the vehicle manager returns no vehicle for
            // that name; the caller skips a null result.
            string json = null;
            if (!string.IsNullOrEmpty(appVehicleManager.SelectedVehicleName))
            {
                var selectedVehicle = vehicleManager.GetVehicle(appVehicleManager.SelectedVehicleName);
                if (selectedVehicle != null)
                {
                    json = new JObject
                    {
                        { "vehicle-status", selectedVehicle.ReceivedDataModelJson },
                        { "cmd", "vehicle-status" }
                    }.ToString();
                }
            }

            return json;
        }

        protected override void SocketEventHandler(object sender, WebSocketEventArgs e)
        {
            // Because && binds tighter than ||, the base handler sees every event except DATA
            // events on the main page's socket while no engineering user is logged in.
            if (EngineeringUserLoggedIn || (!EngineeringUserLoggedIn && e.MessageType != EnumWsMessageType.DATA || !e.WebSocketUrl.Equals(engGUIMainApp.UrlAttributes.WebSocketUrl)))
            {
                base.SocketEventHandler(sender, e);
            }

            try
            {
                switch (e.MessageType)
                {
                    case EnumWsMessageType.OPENING:
                        if (e.WebSocketUrl.Equals(engGUIMainApp.UrlAttributes.WebSocketUrl))
                        {
                            lock (mainAppLock)
                            {
                                // Sockets on the main page URL with an empty protocol are taken as
                                // XBee; any other protocol is taken as Wi-Fi.
                                if (e.Protocol.Equals(""))
                                {
                                    webSocketXBee = webSocketManager.GetWebSocket(e.Id);
                                }
                                else
                                {
                                    webSocketWifi = webSocketManager.GetWebSocket(e.Id);
                                }
                            }
                        }
                        break;
                    case EnumWsMessageType.CLOSING:
                        if (e.WebSocketUrl.Equals(engGUIMainApp.UrlAttributes.WebSocketUrl))
                        {
                            lock (mainAppLock)
                            {
                                if (e.Protocol.Equals(""))
                                {
                                    webSocketXBee = null;
                                }
                                else
                                {
                                    webSocketWifi = null;
                                }
                            }
                        }
                        else if (e.WebSocketUrl.StartsWith(engGUIMainApp.UrlAttributes.WebSocketUrl))
                        {
                            webSocketWifi = null;
                        }

                        break;
                    case EnumWsMessageType.DATA:
                        // A message without a "cmd" key throws KeyNotFoundException here, which
                        // the catch below logs.
                        var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(e.TextData);
                        var cmd = jsonObject["cmd"];

                        if (e.WebSocketUrl == engGUIMainApp.UrlAttributes.WebSocketUrl)
                        {
                            ProcessMainAppMessage(jsonObject, cmd, e);
                            // Logged after processing, and only for messages from the main page
                            // socket.
                            Logger.Instance.LogMessage("WSENG: " + e.TextData);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex);
            }
        }

        private void ProcessMainAppMessage(Dictionary<string, string> jsonObject, string cmd, WebSocketEventArgs e)
        {
            // Commands are ignored until an engineering user is logged in; EngineeringUserLoggedIn
            // is false after construction.
            if (!EngineeringUserLoggedIn)
            {
                return;
            }
            switch (cmd)
            {
                case "click":
                {
                    // Falls back to the selected vehicle when the message has no vehicle_name.
                    var vehicleName = appVehicleManager.SelectedVehicleName;
                    try
                    {
                        vehicleName = jsonObject["vehicle_name"];
                    }
                    catch (JsonException) { }
                    catch (KeyNotFoundException) { }
                    ProcessClick(vehicleName, jsonObject);
                    break;
                }
                case "select_vehicle":
                {
                    // A missing vehicle_name key throws here, and SocketEventHandler logs the
                    // exception.
                    var vehicleName = jsonObject["vehicle_name"];
                    // The literal string "null" is rejected along with empty names, which leaves
                    // the selection unchanged.
                    if (!string.IsNullOrEmpty(vehicleName) && vehicleName != null && !vehicleName.Equals("null"))
                    {
                        appVehicleManager.SelectVehicle(vehicleName);
                    }
                    break;
                }
                    
            }
        }
    }
}
