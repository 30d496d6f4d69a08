using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using com.ixberel.pgcs.FlightPlanManager;
using com.ixberel.portable;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.EmbeddedWebServer;
using com.ixberel.portable.ftp;
using com.ixberel.portable.gcs;
using com.ixberel.portable.mef;
using com.ixberel.portable.pgcs;
using com.ixberel.portable.storage.native;
using com.ixberel.portable.wifi;

namespace com.ixberel.pgcs.Quantix
{
	public delegate void UserLoggedInHandler(UserType userType);
	public delegate void AppLogLocationHandler(string directory);
	public delegate void VehicleRadioHandler(string vehicleName);

	/// <summary>
	/// The application logic the app controllers share. It keeps the vehicles, the fields and the
	/// flight histories for the pages. Run starts and stops the vehicle status push, the field
	/// manager and the watch for vehicles that come and go; the socket handler serves the main page
	/// (BoomApp) in the vocabulary of BoomUiKeysAndValues.
	/// </summary>
	public abstract class ControllerBase : IAppController
	{
		private const int VEHICLE_WATCH_WAIT = 1000;
		private const string KEY_VEHICLE_NAME = "vehicle_name";

		/// <summary>
		/// Buttons whose id is also the key the vehicle reads; the others are handled on their own.
		/// </summary>
		private static readonly string[] VEHICLE_REQUEST_BUTTONS =
		{
			BoomUiKeysAndValues.VALUE_BUTTONID_RETURN_TO_HOME, BoomUiKeysAndValues.VALUE_BUTTONID_LAND_NOW,
			BoomUiKeysAndValues.VALUE_BUTTONID_SHUTDOWN, BoomUiKeysAndValues.VALUE_BUTTONID_PREFLIGHT,
			BoomUiKeysAndValues.VALUE_BUTTONID_PREFLIGHT_PITOT, BoomUiKeysAndValues.VALUE_BUTTONID_PREFLIGHT_SERVOS,
			BoomUiKeysAndValues.VALUE_BUTTONID_PREFLIGHT_HDG_NORTH, BoomUiKeysAndValues.VALUE_BUTTONID_PREFLIGHT_HDG_EAST,
			BoomUiKeysAndValues.VALUE_BUTTONID_PREFLIGHT_HDG_SOUTH, BoomUiKeysAndValues.VALUE_BUTTONID_PREFLIGHT_HDG_WEST,
			BoomUiKeysAndValues.VALUE_BUTTONID_LOW_POWER, BoomUiKeysAndValues.VALUE_BUTTONID_SERVO_CMD,
			BoomUiKeysAndValues.VALUE_BUTTONID_MOTOR_CMD, BoomUiKeysAndValues.VALUE_BUTTONID_GPS_ANT_SWITCH,
			BoomUiKeysAndValues.VALUE_BUTTONID_ESTOP, BoomUiKeysAndValues.VALUE_BUTTONID_MAG_CAL_START,
			BoomUiKeysAndValues.VALUE_BUTTONID_MAG_CAL_STOP, BoomUiKeysAndValues.VALUE_BUTTONID_MAG_CAL_GET,
			BoomUiKeysAndValues.VALUE_BUTTONID_MAG_CAL_SAVE, BoomUiKeysAndValues.VALUE_BUTTONID_IAS_CAL_START,
			BoomUiKeysAndValues.VALUE_BUTTONID_IAS_CAL_SAVE, BoomUiKeysAndValues.VALUE_BUTTONID_SERVO_CAL,
			BoomUiKeysAndValues.VALUE_BUTTONID_GPS_LOCKOUT_START, BoomUiKeysAndValues.VALUE_BUTTONID_GPS_LOCKOUT_STOP,
			BoomUiKeysAndValues.VALUE_BUTTONID_VE_LOL_START, BoomUiKeysAndValues.VALUE_BUTTONID_VE_LOL_STOP,
			BoomUiKeysAndValues.VALUE_BUTTONID_VERSION_NUMBERS, BoomUiKeysAndValues.VALUE_BUTTONID_AIRCRAFT_STATUS,
			BoomUiKeysAndValues.VALUE_BUTTONID_SET_XBEE_ID, BoomUiKeysAndValues.VALUE_BUTTONID_SET_COUNTRY_CODE
		};

		protected readonly IEnumerable<IApplication> applications;
		protected readonly IWebSocketManager webSocketManager;
		protected internal readonly IStorageManager storageManager;
		protected readonly IVehicleManager vehicleManager;
		protected readonly IAppVehicleManager appVehicleManager;
		public readonly BoomFileSystem boomFileSystem;
		public readonly FieldManager fieldManager;
		protected bool run;
		protected CancellationTokenSource cancellationTokenSource;

		/// <summary>
		/// The app's version, handed in by the host for the logs.
		/// </summary>
		public string appVersionNumber;

		private readonly IApplication mainApp;
		private IWebSocket mainAppWebSocket;
		private CancellationTokenSource vehicleWatchCancellation;
		private VehicleRadioHandler vehicleConnected;
		private VehicleRadioHandler vehicleDisconnected;

		/// <summary>
		/// No login service is part of this program, so neither event is raised here.
		/// </summary>
		public event UserLoggedInHandler UserLoggedIn;
		public event AppLogLocationHandler ChangeAppLogLocation;

		protected ControllerBase(IApplicationManager applicationManager, IWebSocketManager webSocketManager, IStorageManager storageManager, IVehicleManager vehicleManager, IHostDevice hostDevice, IMaptileProviderManager maptileProviderManager, IDtedProvider dtedProvider, IContingencyAnnotator contingencyAnnotator, ICryptoManager cryptoManager, IGeoCodec geoCodec, IWifiManager wifiManager, IFtpManager ftpManager)
		{
			applications = applicationManager.Applications;
			mainApp = applications.OfType<BoomApp>().FirstOrDefault();
			this.webSocketManager = webSocketManager;
			this.storageManager = storageManager;
			this.vehicleManager = vehicleManager;
			appVehicleManager = new AppVehicleManager(this, vehicleManager);
			boomFileSystem = new BoomFileSystem(storageManager);
			fieldManager = new FieldManager(storageManager, boomFileSystem, dtedProvider, contingencyAnnotator, maptileProviderManager, hostDevice);
		}

		public string MapTileProvidersJson { get; set; }

		/// <summary>
		/// Set once load_mission has been requested before a launch; cleared when the vehicles are
		/// gone.
		/// </summary>
		public bool LoadMissionSet { get; set; }

		public virtual bool Run
		{
			get { return run; }
			set
			{
				if (run == value)
				{
					return;
				}
				run = value;
				if (value)
				{
					webSocketManager.WebSocketEvent += SocketEventHandler;
					vehicleWatchCancellation = new CancellationTokenSource();
					var token = vehicleWatchCancellation.Token;
					Task.Factory.StartNew(() => WatchVehicles(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
				}
				else
				{
					webSocketManager.WebSocketEvent -= SocketEventHandler;
					vehicleWatchCancellation.Cancel();
				}
				appVehicleManager.Run = value;
				fieldManager.Run = value;
			}
		}

		/// <summary>
		/// Keeps the main page's socket while it is open, and the vehicle list goes to it meanwhile.
		/// A click on the main page goes to the vehicle it names, or else to the selected one.
		/// </summary>
		protected virtual void SocketEventHandler(object sender, WebSocketEventArgs e)
		{
			if (mainApp == null || e.WebSocketUrl != mainApp.UrlAttributes.WebSocketUrl)
			{
				return;
			}
			try
			{
				switch (e.MessageType)
				{
					case EnumWsMessageType.OPENING:
						mainAppWebSocket = webSocketManager.GetWebSocket(e.Id);
						appVehicleManager.GetAllVehiclesEnabled = true;
						break;
					case EnumWsMessageType.CLOSING:
						mainAppWebSocket = null;
						appVehicleManager.GetAllVehiclesEnabled = false;
						break;
					case EnumWsMessageType.DATA:
						var message = JsonConvert.DeserializeObject<Dictionary<string, string>>(e.TextData);
						if (message[BoomUiKeysAndValues.KEY_CMD] == BoomUiKeysAndValues.VALUE_BUTTON_CLICK)
						{
							string vehicleName;
							if (!message.TryGetValue(KEY_VEHICLE_NAME, out vehicleName))
							{
								vehicleName = appVehicleManager.SelectedVehicleName;
							}
							ProcessClick(vehicleName, message[BoomUiKeysAndValues.KEY_BUTTON], message);
						}
						break;
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.LogException(ex);
			}
		}

		private void ProcessClick(string vehicleName, string button, IDictionary<string, string> message)
		{
			var vehicle = vehicleManager.GetVehicle(vehicleName);
			if (vehicle == null)
			{
				LoadMissionSet = false;
				return;
			}
			var dataModel = new Dictionary<string, object>();
			switch (button)
			{
				case BoomUiKeysAndValues.VALUE_BUTTONID_BIND_TO_VEHICLE:
					// Binding is for the selected vehicle, so the one clicked is selected first.
					appVehicleManager.SelectVehicle(vehicleName);
					appVehicleManager.BindVehicle(vehicleName);
					break;
				case BoomUiKeysAndValues.VALUE_BUTTONID_LAUNCH:
					appVehicleManager.BindVehicle(vehicleName);
					if (!LoadMissionSet)
					{
						LoadMissionSet = true;
						dataModel.Add(BoomUiKeysAndValues.VALUE_BUTTONID_LOAD_MISSION, "true");
					}
					dataModel.Add(button, "true");
					break;
				case BoomUiKeysAndValues.VALUE_BUTTONID_LOAD_MISSION:
					appVehicleManager.BindVehicle(vehicleName);
					LoadMissionSet = true;
					dataModel.Add(button, "true");
					break;
				case BoomUiKeysAndValues.VALUE_BUTTONID_BATT_LOW_SEND:
					dataModel.Add("batt_low_end", "true");
					break;
				case BoomUiKeysAndValues.VALUE_BUTTONID_BATT_CRIT_LOW_SEND:
					dataModel.Add("batt_crit_low_end", "true");
					break;
				default:
					if (VEHICLE_REQUEST_BUTTONS.Contains(button))
					{
						dataModel.Add(button, "true");
					}
					break;
			}
			for (var i = 0; i < 5; i++)
			{
				string arg;
				if (message.TryGetValue("arg" + i, out arg))
				{
					dataModel["arg" + i] = arg;
				}
			}
			if (dataModel.Count > 0)
			{
				vehicle.UpdateRequestedDataModel(dataModel);
			}
		}

		/// <summary>
		/// Sends to the main page, when its socket is open.
		/// </summary>
		public void SendMessageToUi(string json)
		{
			mainAppWebSocket?.Send(json);
		}

		/// <summary>
		/// Stores the JSON text as the "content" of the document docId in the default database,
		/// where the loaders read it back. With replace the document is made anew, otherwise its
		/// content is updated in place.
		/// </summary>
		public static bool SaveDocument(IStorageManager storageManager, string docId, string docType, string json, bool replace)
		{
			var database = storageManager.AccountTokenDefault;
			if (replace)
			{
				storageManager.DeleteDocument(database, docId);
			}
			storageManager.GetOrCreateDocument(database, docId, docType);
			return storageManager.UpdateDocument(database, docId, new Dictionary<string, object> { { "doc_type", docType }, { "content", json } }) != null;
		}

		/// <summary>
		/// Without a login service no auto-login is ever pending, so there is nothing to retry.
		/// </summary>
		public void CheckForAutoLogin(string userName)
		{
		}

		public IReadOnlyList<string> GetVehicles()
		{
			return vehicleManager.ListOfVehicles;
		}

		public void SetImageManipulator(IImageManipulator imageManipulator)
		{
			fieldManager.ImageManipulator = imageManipulator;
		}

		/// <summary>
		/// The delegates are told the name of each vehicle that comes or goes while running.
		/// </summary>
		public void SetVehicleRadioDelegates(VehicleRadioHandler connected, VehicleRadioHandler disconnected)
		{
			vehicleConnected = connected;
			vehicleDisconnected = disconnected;
		}

		private void WatchVehicles(CancellationToken token)
		{
			IReadOnlyList<string> known = new List<string>();
			while (!token.WaitHandle.WaitOne(VEHICLE_WATCH_WAIT))
			{
				try
				{
					var current = vehicleManager.ListOfVehicles;
					foreach (var vehicleName in current.Except(known))
					{
						vehicleConnected?.Invoke(vehicleName);
					}
					foreach (var vehicleName in known.Except(current))
					{
						vehicleDisconnected?.Invoke(vehicleName);
					}
					known = current;
				}
				catch (Exception e)
				{
					Logger.Instance.LogException(e);
				}
			}
		}

		/// <summary>
		/// Empties both image caches in isolated storage.
		/// </summary>
		public void CleanQuickLookCache()
		{
			fieldManager.CleanCache(CacheType.QuickLook);
			fieldManager.CleanCache(CacheType.QuickLookZoom);
		}

		/// <summary>
		/// Finds the flight histories on the SD card or USB drive (the one given, or else the one
		/// available) and loads the image metadata of each. The task ends true when any was found.
		/// </summary>
		public Task<bool> LoadFlightHistories(INativeDrive sdCard)
		{
			return boomFileSystem.FindAllFlights(OnFlightHistoryLoadUpdate, sdCard);
		}

		public void ClearFlightHistories()
		{
			boomFileSystem.ClearFindAllFlights();
		}

		private void OnFlightHistoryLoadUpdate(bool loading, bool done, int total, int loaded)
		{
			Logger.Instance.LogMessage("Flight histories loaded: " + loaded + " of " + total);
			if (done)
			{
				foreach (var flightHistory in boomFileSystem.FlightHistories.ToList())
				{
					flightHistory.LoadImageMetadata();
				}
			}
		}
	}
}
