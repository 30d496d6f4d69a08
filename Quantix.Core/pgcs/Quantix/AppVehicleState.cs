/*
 * Holds the last saved telemetry and mission progress of the selected vehicle and stores it as
 * JSON in the storage manager under a fixed document id and type. The waypoint setter builds a
 * list of visited indices as values arrive, Save timestamps and stores the object, and Load
 * returns the most recently modified stored copy or a fresh instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using com.ixberel.pgcs;
using com.ixberel.portable;
namespace com.ixberel.pgcs.Quantix
{
	public class AppVehicleState
	{
		private string waypointIndex;

		private const string DOC_ID = "vehicle_state";
		private const string DOC_TYPE = "VehicleState";

		private Dictionary<string,Dictionary<string, string>> imageCorners;
		[JsonProperty]
		public string VehicleState { get; set; }

		[JsonProperty]
		public string VehicleLatitude { get; set; }

		[JsonProperty]
		public string VehicleLongitude { get; set; }

		[JsonProperty]
		public string VehicleAltitudeMsl { get; set; }

		[JsonProperty]
		public string VehicleHeading { get; set; }

		[JsonProperty]
		public string CurrentPictureIndex { get; set; }

		[JsonProperty]
		public string WaypointIndex { 
			get {
				return waypointIndex;
			}
			set {
				// Null or empty values are ignored, and a non-numeric value throws from
				// Int32.Parse before any field changes. The list starts only with an index below 4
				// and then gains each new index once: feeding 7, 2, 5, 2 gives [2, 5].
				if(!string.IsNullOrEmpty(value)) {
					int idx = Int32.Parse(value);
					waypointIndex = value;
					if (WaypointIndicesVisited == null) {
						WaypointIndicesVisited = new List<int> ();
					}
					if (WaypointIndicesVisited.Count() == 0) { //when a new vehicle is first selected, the list of waypoints visited is started with an index below 4
						if (idx < 4) {
							WaypointIndicesVisited.Add(idx);
						}
					}
					else if (!WaypointIndicesVisited.Contains(idx)) { //only add waypoint to list of waypoints visited if it is not already there
						WaypointIndicesVisited.Add (idx);
					}
				}
			}
		}

		/// <summary>
		/// Replace makes deserialization assign the stored list instead of adding its items to a
		/// list the WaypointIndex setter may already have created.
		/// </summary>
		[JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
		public List<int> WaypointIndicesVisited { get; set; }

		[JsonProperty]
		public string FaultStatus { get; set; }

		[JsonProperty]
		public Dictionary<string,Dictionary<string, string>> ImageCorners { 
			// Returns a new outer dictionary, but the inner per-corner dictionaries are still
			// shared with this object.
			get { return imageCorners != null ? new Dictionary<string,Dictionary<string, string>>(imageCorners) : null; }
			set { imageCorners = value; }
		}

		[JsonProperty]
		public DateTime DateModified { get; set; }

		object padlock = new object ();
		
		[JsonConstructor]
		public AppVehicleState() {
			
		}
		
		public void Save(IStorageManager storageManager) {
			// The lock keeps the timestamp and the serialized content of concurrent saves from
			// interleaving.
			lock (padlock) {
				DateModified = DateTime.UtcNow;
				string content = this.ToJson ();
				ControllerBase.SaveDocument (storageManager, DOC_ID, DOC_TYPE, content, true);
			}
		}
		
		/// <summary>
		/// A failure to read or parse the stored documents is logged and, like finding no
		/// documents, yields a new empty state.
		/// </summary>
		public static AppVehicleState Load(IStorageManager storageManager) {
			try {
				var docs = storageManager.GetExistingDocumentsOfType (storageManager.AccountTokenDefault, DOC_TYPE);
				if (docs != null && docs.Count () > 0) {
					return GetLatestDocument (docs);
				}
			} catch (Exception e) {
				Logger.Instance.LogMessage("Failed to load AppVehicleState from Couchbase. Might not exist yet.");
				Logger.Instance.LogException (e);
			}
			return new AppVehicleState ();
		}
		
		/// <summary>
		/// Keeps the document with the smallest elapsed time since its DateModified, which is the
		/// newest one; it returns null only for an empty sequence, which Load rules out.
		/// </summary>
		private static AppVehicleState GetLatestDocument(IEnumerable<portable.CouchbaseLite.IDocument> documents) {
			AppVehicleState toReturn = null;
			DateTime now = DateTime.UtcNow;
			double minMilliDiff = double.MaxValue;
			foreach (var doc in documents) {
				object content;
				doc.Properties.TryGetValue("content", out content);
				var v = JsonConvert.DeserializeObject<AppVehicleState> (content as string);
				var diff = (now - v.DateModified).TotalMilliseconds;
				if (diff < minMilliDiff) {
					toReturn = v;
					minMilliDiff = diff;
				}
			}
			return toReturn;
		}
		
		public static bool DeleteStoredDocuments(IStorageManager storageManager) {
			return storageManager.DeleteDocumentsOfTypes (storageManager.AccountTokenDefault, new List<String> { DOC_TYPE });
		}
		
		public string ToJson() {
			return JsonConvert.SerializeObject (this);
		}
	}
}
