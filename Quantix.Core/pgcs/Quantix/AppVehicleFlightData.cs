using com.ixberel.portable.geo;
using Newtonsoft.Json;

namespace com.ixberel.pgcs.Quantix
{
	/// <summary>
	/// What is known of the current flight: the field flown, its zones and the vehicle that flies
	/// it. Stored as the single document "vehicle_flight_data", which every Save overwrites.
	/// </summary>
	public class AppVehicleFlightData
	{
		private const string DOC_ID = "vehicle_flight_data";
		private const string DOC_TYPE = "VehicleFlightData";

		[JsonProperty]
		public string FieldFlown { get; set; }

		[JsonProperty]
		public LatLon[] FlightZone { get; set; }

		[JsonProperty]
		public LatLon[] KeepInZone { get; set; }

		[JsonProperty]
		public string VehicleName { get; set; }

		[JsonProperty]
		public string BoundAddress { get; set; }

		[JsonProperty]
		public string WifiSsid { get; set; }

		public void Save(IStorageManager storageManager)
		{
			ControllerBase.SaveDocument(storageManager, DOC_ID, DOC_TYPE, JsonConvert.SerializeObject(this), true);
		}
	}
}
