/*
 * Runs a background loop that, every 250 ms while Run is true, picks a selected vehicle from the
 * vehicle manager, requests missing version and aircraft-status data from vehicles, and sends JSON
 * "vehicle-status" and "vehicle-list" messages to the UI through the controller. The selection in
 * selectedVehicleName is shared state: the loop changes it under syncLock, while SelectVehicle and
 * BindVehicle read or write it directly. On some passes the loop calls SaveVehicleState, which
 * copies the selected vehicle's data into AppVehicleState and stores it on a separate task.
 * Setting Run to true creates fresh state objects and a new cancellation token, and setting it to
 * false cancels the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.ixberel.portable;
using System.Threading;
using System.Threading.Tasks;


namespace com.ixberel.pgcs.Quantix
{
	public class AppVehicleManager : IAppVehicleManager
	{
		/// <summary>
		/// At most one save task runs at a time; SaveVehicleState starts a new one only when this
		/// is null or already completed.
		/// </summary>
		private Task saveVehicleStateTask;
		/// <summary>
		/// Gates saving inside the loop; the loop clears it once the selected vehicle reports
		/// flight completion or unbound airborne, so later passes stop overwriting the stored
		/// state.
		/// </summary>
		private bool enableSave;
		private bool getAllVehiclesEnabled;
		private readonly ControllerBase appControllerBase;
		private readonly portable.gcs.IVehicleManager vehicleManager;
		private CancellationTokenSource cancellationTokenSource;
		private const int UI_UPDATE_WAIT = 250; //how long we wait after updating the UI
		private const string UNKNOWN = "Unknown";
		private readonly object syncLock = new object();
		private bool isRunning;
		/// <summary>
		/// Periods, counted in loop passes, of the version refresh and the state save; at 250 ms
		/// per pass they come to about 4 s and 1 s.
		/// </summary>
		private int MOD_16 = 16;
		private int MOD_4 = 4;
		/// <summary>
		/// Empty or null means nothing is selected, and the loop then tries to pick a vehicle bound
		/// to this GCS.
		/// </summary>
		internal string selectedVehicleName;
		private AppVehicleState appVehicleState;
		private AppVehicleFlightData appVehicleFlightData;

		public AppVehicleManager (ControllerBase appControllerBase, portable.gcs.IVehicleManager vehicleManager)
		{
			this.appControllerBase = appControllerBase;
			this.vehicleManager = vehicleManager;
			isRunning = false;
			selectedVehicleName = string.Empty;
		}

		public string SelectedVehicleName
		{
			get{ return selectedVehicleName; }
		}

		/// <summary>
		/// Compares only the first two dot-separated fields as integers and ignores the rest:
		/// "1.3.7" gives major 1 and minor 3 and returns true, "1.2.9" returns false, "2.0" returns
		/// true, and "1" or "1.x" returns false because there are fewer than two fields or one does
		/// not parse.
		/// </summary>
		public bool IsVersion_1_3_OrHigher(string versionString)
		{
			int major = 0;
			int minor = 0;
			if (versionString == null) { return false; }
			List<string> version = versionString.Split('.').ToList<string>();
			if (version.Count >= 2 && Int32.TryParse(version[0], out major) && Int32.TryParse(version[1], out minor) 
				&& (major > 1 || (major == 1 && minor >= 3))) {
				                  return true;
			}
			return false; 
		}


		/// <summary>
		/// WaitOne returns true once the token this loop was started with is cancelled, which ends
		/// the loop. Otherwise each pass starts after a 250 ms wait.
		/// </summary>
		private void PushVehicleStatusToUi(CancellationToken cancellationToken) {
			// Both counters start at 0, so the first pass both refreshes versions and saves state.
			int modulus16Cnt = 0;
			int modulus4Cnt = 0; 

			while (!cancellationToken.WaitHandle.WaitOne(UI_UPDATE_WAIT)) {
				try {
					lock (syncLock) {
						// With no vehicles known, the selection is cleared and the mission-set
						// flag is reset.
						if (!vehicleManager.ListOfVehicles.Any ()) {
							selectedVehicleName = string.Empty;
							appControllerBase.LoadMissionSet = false;
						} 

						// Picks the first vehicle in list order whose bound state is
						// BOUND_TO_THIS_GCS; if none is bound, the selection stays empty and the
						// search is repeated on the next pass.
						if (string.IsNullOrEmpty (selectedVehicleName)) {
								foreach (var vehicleName in vehicleManager.ListOfVehicles)
								{
								var aString = vehicleManager.GetVehicle (vehicleName).GetReceivedDataModelProperty ("vehicle_bound_state") as string;

				        		if (aString.Equals (BoundState.BOUND_TO_THIS_GCS.ToString())) {
								selectedVehicleName = vehicleName;
								 com.ixberel.portable.Logger.Instance.LogMessage ("selectedVehicleName was empty, SET selectedVehicleName: " + selectedVehicleName + "   <<<<<++++++++++++" ); 
								 break;
	        	        		 }
				        		}
					        } 
						// the selected vehicle might have become BOUND_TO_DIFFERENT_GCS
							else {
								var vehicle = vehicleManager.GetVehicle (selectedVehicleName);
								if(vehicle != null)
								{
								var thisString = vehicle.GetReceivedDataModelProperty ("vehicle_bound_state") as string;
								if (thisString.Equals (BoundState.BOUND_TO_DIFFERENT_GCS.ToString())) {
								  com.ixberel.portable.Logger.Instance.LogMessage ("selectedVehicleName was CHANGED, SET selectedVehicleName: null   <<<<<-----------   (reset because selected vehicle has been BOUND_TO_DIFFERENT_GCS)" ); 
								  selectedVehicleName = null;
								 }
								}
							}


							JObject vehicleStatus = null;

							var vehiclesStatus = new JObject ();
							var vehicleList = new JObject ();

							// Request payloads for UpdateRequestedDataModel, asking a vehicle to
							// send its version numbers or its aircraft status.
							var vehiclesVersionDataModel = new Dictionary<string, object> ();
							vehiclesVersionDataModel.Add ("version_numbers", "true");
							var vehiclesAircraftStatusDataModel = new Dictionary<string, object> ();
							vehiclesAircraftStatusDataModel.Add ("aircraft_status", "true");

							var shouldUpdateVehiclesVersion = (modulus16Cnt % MOD_16 == 0); // vehicle version numbers are only updated every 16 loops
							var shouldSaveVehicleStates = (modulus4Cnt % MOD_4 == 0); // the vehicle state is saved every 4 loops

							foreach (var vehicleName in vehicleManager.ListOfVehicles) {
								var vehicle = vehicleManager.GetVehicle (vehicleName);

							//this keeps version numbers updated more generically instead of trying to apply only to vehicles shown in vehicle list
							        if (vehicle != null) {

									  // Version numbers are requested only while the vehicle has
									  // not yet reported a software installer version, so each
									  // vehicle stops being asked once it answers.
									  if (GetAllVehiclesEnabled && shouldUpdateVehiclesVersion) {
										var versionNumber = vehicle.GetReceivedDataModelProperty ("software_installer_version") as string;
										if (string.IsNullOrEmpty(versionNumber)) {
											vehicle.UpdateRequestedDataModel (vehiclesVersionDataModel);
			 			        		     }

									var vehicleBoundState = vehicle.GetReceivedDataModelProperty ("vehicle_bound_state") as string;

									// Aircraft status is requested only from vehicles bound to
									// neither this GCS nor a different one whose version is 1.3 or
									// later; a vehicle with no reported version is skipped because
									// the version check returns false on null.
									if (!vehicleBoundState.Equals (BoundState.BOUND_TO_THIS_GCS.ToString()))
									{
										if (!vehicleBoundState.Equals (BoundState.BOUND_TO_DIFFERENT_GCS.ToString()))
										{
											if (IsVersion_1_3_OrHigher (versionNumber)) {
											vehicle.UpdateRequestedDataModel (vehiclesAircraftStatusDataModel);
											}
							
										}
									}
			 		 		         }
									   vehicle.GetReceivedDataModelProperty ("vehicle_bound_state");
								// The received data model is parsed into a JToken so both outgoing
								// messages embed it as a JSON object rather than as a string.
								var dataModel = (JToken)JsonConvert.DeserializeObject (vehicle.ReceivedDataModelJson);

										  if (GetAllVehiclesEnabled && shouldUpdateVehiclesVersion) {
											vehicleList.Add (vehicleName, dataModel);
										  }
						
									// Only the selected vehicle produces a vehicle-status message.
									if (!string.IsNullOrEmpty (selectedVehicleName) && selectedVehicleName.Equals (vehicleName)) {
											string vehicleState = vehicle.GetReceivedDataModelProperty ("vehicle_state") as string;
											
											//Avoid saving the waypoint index when the flight is complete.
											//  When the vehicle completes its flight it jumps back to waypoint 0.
											if (shouldSaveVehicleStates && EnableSave) {
												SaveVehicleState ();

												// The save for this pass is requested before the
												// flag is cleared, so the state at completion is
												// still requested once and later passes skip saving.
												if (vehicleState.Equals(VehicleState.PICTURE_TAKING_COMPLETE.ToString())|| vehicleState.Equals(VehicleState.UNBOUND_AIRBORNE.ToString()))
												{
													EnableSave = false;
												}
											
											}
					         				vehicleStatus = new JObject();
											vehicleStatus.Add ("cmd", "vehicle-status");
											vehicleStatus.Add ("data_model", dataModel);

								

						}	
							} //is vehicle null
						}//for each


							// The vehicle list is sent on the same 16-pass period and only when
							// GetAllVehiclesEnabled; with no vehicles its data_model is an empty
							// object.
							if (GetAllVehiclesEnabled && shouldUpdateVehiclesVersion) {
				 vehiclesStatus.Add ("cmd", "vehicle-list");
				 vehiclesStatus.Add ("data_model", vehicleList);
				appControllerBase.SendMessageToUi(vehiclesStatus.ToString());
							}
	// Nothing is sent for the selection when the selected vehicle was not found in this pass's
	// list.
	if (!string.IsNullOrEmpty (selectedVehicleName) && vehicleStatus != null) 
	               {
		appControllerBase.SendMessageToUi(vehicleStatus.ToString());
	         }
}
					
				} catch (Exception e) {
					// An exception in one pass is logged, and the loop continues with the next
					// pass.
					Logger.Instance.LogException (e);
				}
finally
{

			   // After the first pass the counters run from 1 to N: the 16-counter goes 0, 1 … 16,
			   // 1 … 16, so passes 1, 17, 33 and so on refresh versions, and the 4-counter makes
			   // passes 1, 5, 9 and so on save state.
			   modulus16Cnt = modulus16Cnt + 1;

			   modulus4Cnt = modulus4Cnt + 1;

			   if (modulus16Cnt > MOD_16) { modulus16Cnt = 1; }
			   if (modulus4Cnt > MOD_4) { modulus4Cnt = 1; }
			}
			}
		}



		/// <summary>
		/// Does nothing until Run has created appVehicleState, and while the previous save task is
		/// still running it skips the request instead of queueing another.
		/// </summary>
		private void SaveVehicleState()
		{
			if (appVehicleState != null) {
				if (saveVehicleStateTask == null || saveVehicleStateTask.IsCompleted) {
					saveVehicleStateTask = Task.Factory.StartNew(() => {
						try {
							var vehicle = vehicleManager.GetVehicle (selectedVehicleName);
							appVehicleState.VehicleState = vehicle.GetReceivedDataModelProperty ("vehicle_state") as string;
							appVehicleState.CurrentPictureIndex = vehicle.GetReceivedDataModelProperty ("current_picture_index") as string;
							appVehicleState.FaultStatus = vehicle.GetReceivedDataModelProperty ("fault_status") as string;
							// Image corners are not part of the received data model and are read
							// from the vehicle object itself.
							appVehicleState.ImageCorners = ((BoomVehicleBase)vehicle).ImageCorners;
							appVehicleState.VehicleLatitude = vehicle.GetReceivedDataModelProperty ("lat") as string;
							appVehicleState.VehicleLongitude = vehicle.GetReceivedDataModelProperty ("lon") as string;
							appVehicleState.VehicleAltitudeMsl = vehicle.GetReceivedDataModelProperty ("alt") as string;
							appVehicleState.VehicleHeading = vehicle.GetReceivedDataModelProperty ("heading") as string;
							appVehicleState.WaypointIndex = vehicle.GetReceivedDataModelProperty ("waypoint_index") as string;

							Logger.Instance.LogMessage("=================> At Waypoint Index: " + appVehicleState.WaypointIndex);

							// Storage is written only once the flight data has a field flown, a
							// flight zone and a keep-in zone; until then only the in-memory state
							// changes. The flight data's identity fields are filled and saved
							// once, on the first save where VehicleName is still empty.
							if (!string.IsNullOrEmpty (appVehicleFlightData.FieldFlown)
								&& appVehicleFlightData.FlightZone != null
								&& appVehicleFlightData.KeepInZone != null) {
								if (string.IsNullOrEmpty (appVehicleFlightData.VehicleName)) {
									appVehicleFlightData.BoundAddress = vehicle.GetReceivedDataModelProperty ("vehicle_bound_gcs_address32") as string;
									appVehicleFlightData.VehicleName = vehicle.GetReceivedDataModelProperty ("vehicle_name") as string;
									appVehicleFlightData.WifiSsid = vehicle.GetReceivedDataModelProperty ("wifi_ssid") as string;
									appVehicleFlightData.Save (appControllerBase.storageManager);
								}
								appVehicleState.Save (appControllerBase.storageManager);
							}
						} catch (Exception e) {
							Logger.Instance.LogMessage ("Error saving vehicle state.");
							Logger.Instance.LogException (e);
						}
					});
				}
			}
		}

		/// <summary>
		/// Builds the same vehicle-status message the loop sends; returns null when nothing is
		/// selected or the selected vehicle is not found.
		/// </summary>
		private string PrepareVehicleStatusMessageForUi() {
			string vehicleStatusMsgForUi = null;
			if (!string.IsNullOrEmpty (selectedVehicleName)) {
				var vehicle = vehicleManager.GetVehicle (selectedVehicleName);
				if (vehicle != null) {
					JObject vehicleStatus = new JObject {
						["cmd"] = "vehicle-status",
						["data_model"] = (JToken)JsonConvert.DeserializeObject (vehicle.ReceivedDataModelJson)
					};
					vehicleStatusMsgForUi = vehicleStatus.ToString ();
				}
			}
			return vehicleStatusMsgForUi;
		}

		/// <summary>
		/// Returns a "vehicle-list" message holding only names, unlike the loop's vehicle-list,
		/// whose data_model maps each name to its full data model; a null list gives an empty
		/// array.
		/// </summary>
		public string GetListOfVehicleNamesJson() {
			JObject vehicles = new JObject();
			JArray names = new JArray();

			if (vehicleManager.ListOfVehicles != null) {
				foreach (var vehicle in vehicleManager.ListOfVehicles) {
					names.Add (vehicle);
				}
			}

			vehicles ["cmd"] = "vehicle-list";
			vehicles ["vehicles"] = names;
			return vehicles.ToString();
		}

		/// <summary>
		/// Binding is requested only for the currently selected vehicle, and only when it reports
		/// UNBOUND or is already BOUND_TO_THIS_GCS; a vehicle bound to a different GCS, or one with
		/// no bound state, is left alone.
		/// </summary>
		public void BindVehicle(string vehicleName) {
			var vehicle = vehicleManager.GetVehicle(vehicleName);

			object boundStateAsObject;
			if (vehicle != null 	
				&& !string.IsNullOrEmpty (vehicleName) 
				&& !string.IsNullOrEmpty (selectedVehicleName) 
				&& selectedVehicleName.Equals (vehicleName)
				&& vehicle.ReceivedDataModel.TryGetValue("vehicle_bound_state", out boundStateAsObject)) {
				var boundState = (string)boundStateAsObject;
				if (boundState.Equals (BoundState.UNBOUND.ToString()) || boundState.Equals (BoundState.BOUND_TO_THIS_GCS.ToString())) {
					var dataModel = new Dictionary<string, object> { { "cmd_bind_gcs_to_vehicle", "true" } };
					vehicle.UpdateRequestedDataModel (dataModel);
				}
			}
		}

		/// <summary>
		/// Stores the vehicle's DisplayName rather than the argument; when no vehicle matches, the
		/// selection is cleared only for the tutorial name and otherwise stays as it was.
		/// </summary>
		public void SelectVehicle(string vehicleName) {
			var vehicle = vehicleManager.GetVehicle (vehicleName);

			if (vehicle != null) {
				selectedVehicleName = vehicle.DisplayName;
				 com.ixberel.portable.Logger.Instance.LogMessage ("selectedVehicleName was CHANGED, SET selectedVehicleName: " + selectedVehicleName + "   <<<<<++++++++++++" ); 
			}
			else if (vehicleName.Equals ("Quantix Tutorial")) {
				selectedVehicleName = null;
				com.ixberel.portable.Logger.Instance.LogMessage ("selectedVehicleName was CHANGED, SET selectedVehicleName: null   <<<<<-----------   (reset while Quantix Tutorial is running)"); 
			}
		}

		public bool DoesVehicleExist(string vehicleName) {
			var vehicle = vehicleManager.GetVehicle(vehicleName);
			if(vehicle != null) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Setting the current value again does nothing. Starting replaces any state objects
		/// assigned through the properties and runs the loop as a long-running task with a fresh
		/// token; stopping only cancels, so the loop ends after its current wait.
		/// </summary>
		public bool Run {
			set {
			    if (value != isRunning) {
			       	if (value) {
						cancellationTokenSource = new CancellationTokenSource ();
						var cancellationToken = cancellationTokenSource.Token;
						appVehicleState = new AppVehicleState ();
						appVehicleFlightData = new AppVehicleFlightData ();
						Task.Factory.StartNew (() => PushVehicleStatusToUi (cancellationToken), cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
	       		    } else {
						cancellationTokenSource.Cancel ();
					} 
				} 
				isRunning = value;
         	}

			get {
				return isRunning;
			}
		
		}

		public AppVehicleState AppVehicleState
		{
			get{ return appVehicleState; }
			set{ appVehicleState = value; }
		}

		public AppVehicleFlightData AppVehicleFlightData
		{
			get{ return appVehicleFlightData; }
			set{ appVehicleFlightData = value; }
		}

		public bool EnableSave
		{
			get{ return enableSave; }
			set{ enableSave = value; }
		}

		public bool GetAllVehiclesEnabled
		{
			get{ return getAllVehiclesEnabled; }
			set{ getAllVehiclesEnabled = value; }
		}
	}
}
