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
							if (message[BoomUiKeysAndValues.KEY_BUTTON] == BoomUiKeysAndValues.VALUE_BUTTONID_BIND_TO_VEHICLE && vehicleManager.GetVehicle(vehicleName) != null)
							{
								// Binding is for the selected vehicle, so the one clicked is selected first.
								appVehicleManager.SelectVehicle(vehicleName);
							}
							ProcessClick(vehicleName, message);
						}
						break;
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.LogException(ex);
			}
		}

		/// <summary>
		/// A click of either page goes to the named vehicle as the requests its button stands for,
		/// with the button's arguments.
		/// </summary>
		protected void ProcessClick(string vehicleName, Dictionary<string, string> jsonObject)
		{
			var vehicle = vehicleManager.GetVehicle(vehicleName);

			if (vehicle != null)
			{
				var dataModel = new Dictionary<string, object>();
				// A missing "button" key throws KeyNotFoundException out of this method.
				// An unrecognised button adds nothing, but its arguments below are still
				// forwarded.
				switch (jsonObject["button"])
				{
					case "bind_to_vehicle":
						// Launch and load_mission also bind the vehicle first, so the
						// request reaches a bound vehicle.
						appVehicleManager.BindVehicle(vehicleName);
						break;
					case "launch":
						appVehicleManager.BindVehicle(vehicleName);
						// LoadMissionSet ensures load_mission is requested only once
						// before the first launch. Later launches send launch alone until
						// the flag is cleared.
						if (!LoadMissionSet)
						{
							LoadMissionSet = true;
							dataModel.Add("load_mission", "true");
						}
						dataModel.Add("launch", "true");
						break;
					case "land_now":
						dataModel.Add("land_now", "true");
						break;
					case "return_to_home":
						dataModel.Add("return_to_home", "true");
						break;
					case "load_mission":
						appVehicleManager.BindVehicle(vehicleName);
						dataModel.Add("load_mission", "true");
						LoadMissionSet = true;
						break;
					case "preflight":
						dataModel.Add("preflight", "true");
						break;
					case "preflight_pitot":
						dataModel.Add("preflight_pitot", "true");
						break;
					case "preflight_servos":
						dataModel.Add("preflight_servos", "true");
						break;
					case "preflight_hdg_north":
						dataModel.Add("preflight_hdg_north", "true");
						break;
					case "preflight_hdg_east":
						dataModel.Add("preflight_hdg_east", "true");
						break;
					case "preflight_hdg_south":
						dataModel.Add("preflight_hdg_south", "true");
						break;
					case "preflight_hdg_west":
						dataModel.Add("preflight_hdg_west", "true");
						break;
					case "estop":
						dataModel.Add("estop", "true");
						break;
					case "shutdown":
						dataModel.Add("shutdown", "true");
						break;
					case "low_power":
						dataModel.Add("low_power", "true");
						break;
					case "servo_cal":
						dataModel.Add("servo_cal", "true");
						break;
					case "servo_cmd":
						dataModel.Add("servo_cmd", "true");
						break;
					case "motor_cmd":
						dataModel.Add("motor_cmd", "true");
						break;
					case "gps_ant_switch":
						dataModel.Add("gps_ant_switch", "true");
						break;
					case "start_mag_cal":
						dataModel.Add("start_mag_cal", "true");
						break;
					case "stop_mag_cal":
						dataModel.Add("stop_mag_cal", "true");
						break;
					case "save_mag_cal":
						dataModel.Add("save_mag_cal", "true");
						break;
					case "get_mag_cal":
						dataModel.Add("get_mag_cal", "true");
						break;
					case "start_ias_cal":
						dataModel.Add("start_ias_cal", "true");
						break;
					case "save_ias_cal":
						dataModel.Add("save_ias_cal", "true");
						break;
					case "gps_lk_start":
						dataModel.Add("gps_lk_start", "true");
						break;
					case "gps_lk_stop":
						dataModel.Add("gps_lk_stop", "true");
						break;
					case "ve_lol_start":
						dataModel.Add("ve_lol_start", "true");
						break;
					case "ve_lol_stop":
						dataModel.Add("ve_lol_stop", "true");
						break;
					case "batt_low_send":
						dataModel.Add("batt_low_end", "true");
						break;
					case "batt_crit_low_send":
						dataModel.Add("batt_crit_low_end", "true");
						break;
					case "version_numbers":
						dataModel.Add("version_numbers", "true");
						break;
					case "aircraft_status":
						dataModel.Add("aircraft_status", "true");
						break;
					case "set_xbee_id":
						dataModel.Add("set_xbee_id", "true");
						break;
					case "set_country_code":
						dataModel.Add("set_country_code", "true");
						break;
				}

				// Up to five optional arguments, arg0 to arg4, are copied for every
				// button, for example a servo or radio setting value.
				if (jsonObject.ContainsKey("arg0"))
				{
					dataModel["arg0"] = jsonObject["arg0"];
				}
				if (jsonObject.ContainsKey("arg1"))
				{
					dataModel["arg1"] = jsonObject["arg1"];
				}
				if (jsonObject.ContainsKey("arg2"))
				{
					dataModel["arg2"] = jsonObject["arg2"];
				}
				if (jsonObject.ContainsKey("arg3"))
				{
					dataModel["arg3"] = jsonObject["arg3"];
				}
				if (jsonObject.ContainsKey("arg4"))
				{
					dataModel["arg4"] = jsonObject["arg4"];
				}

				// The vehicle is updated only when something was requested. A click with
				// an unknown button and no arguments sends nothing.
				if (dataModel.Count > 0)
				{
					vehicle.UpdateRequestedDataModel(dataModel);
				}
			}
			else
			{
				// When the target vehicle is not found, the flag is cleared so the next
				// launch requests load_mission again.
				LoadMissionSet = false;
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
