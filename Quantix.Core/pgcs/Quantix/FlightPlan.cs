/*
 * Holds a flight plan built either from geometry, route constraints and waypoints, or from JSON.
 * The JSON constructor lets the base class parse first, then reads the class-specific fields.
 * ToJson hand-writes waypoints, acreage and zones ahead of this object's serialized members and
 * returns the merged document indented.
 */
using System;
using System.Collections.Generic;
using com.ixberel.pgcs.FlightPlanManager;
using com.ixberel.portable.geo;
using Newtonsoft.Json;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Globalization;

namespace com.ixberel.pgcs.Quantix
{
    [DataContractAttribute]
	public class FlightPlan : FlightPlanBase
    {
		private const string TAG = "FlightPlan";
        private const double DEAD_SEA_MSL = -400;
        private const double MT_EVEREST_MSL = 29035;

		/// <summary>
		/// Also returned by Schema, so plans written by ToJson carry the value
		/// DeserializeFlightPlan checks for.
		/// </summary>
		private const string SCHEMA = "1.1.0.0";

		[DataMemberAttribute]
		public override string Schema { get { return SCHEMA; } }

		/// <summary>
		/// Crop type
		/// </summary>
		[DataMemberAttribute]
        public string CropType { get; private set; }

		/// <summary>
		/// Flight ID
		/// </summary>
		[DataMemberAttribute]
		public string ID { get; private set; }

		/// <summary>
		/// Field ID
		/// </summary>
		[DataMemberAttribute]
        public string FieldID { get; private set; }

		/// <summary>
		/// Acreage for this field.
		/// </summary>
		/// <value>The acres.</value>
		public double FieldAcres { get; private set; }

		/// <summary>
		/// Name, coordinates and acres come from geometry, while overlap, AGL and keep-in pad come
		/// from constraints; the base call dereferences both, so neither may be null.
		/// </summary>
		[JsonConstructor]
		public FlightPlan(string id,
			GeometryDefinition geometry,
			ZoneRouteConstraints constraints,
			IReadOnlyList<IWaypoint> waypoints,
			string gcsVersion = "",
			string imagingUserType = "",
			IZone keepInZone = null,
			IList<IZone> keepOutZones = null,
            string cropType = "Unknown",
            long dssdatatbaseId = 0) : base(geometry.Name, gcsVersion, imagingUserType, constraints.CameraDesiredForwardOverlap, constraints.CameraAgl, geometry.Coordinates, geometry.Acres, waypoints, keepInZone, keepOutZones)
        {
            CropType = cropType;
			ID = id;
			FieldID = geometry.ID;
			FieldAcres = geometry.Acres;
            KeepInZonePad = constraints.VehicleKeepInZonePad;
        }

		/// <summary>
		/// Holder for deserialized (read in from file) Flight Plan
		/// </summary>
		private class DeserializedBoomFlightPlan
		{
			// From the FlightPlanBase
			public string Schema { get; set; }
			public long DssDatabaseId { get; set; }
			public string GcsVersion { get; set; }
            public string ImagingUserType { get; set; }
            public string ImagingOverlap { get; set; }
            public string ImagingAGL { get; set; }

            public string CropType { get; set; }
			public string ID { get; set; }
            public string FieldID { get; set; }
        }

        /// <summary>
        /// The base constructor reads the JSON first, and the class-specific fields are filled
        /// afterwards.
        /// </summary>
        public FlightPlan(string json) : base(json)
        {
            DeserializeFlightPlan(json);
        }

		public static FlightPlan FromJson(string json)
		{
            return new FlightPlan(json);
		}

        /// <summary>
        /// Reads CropType, ID and FieldID only when the stored schema equals SCHEMA. Any other schema, or a
        /// null result, leaves them unset.
        /// </summary>
        private void DeserializeFlightPlan(string json)
        {
            // Json.NET ignores JSON members the holder does not declare, so the whole plan
            // document can be read into it.
            DeserializedBoomFlightPlan oldVersion = JsonConvert.DeserializeObject<DeserializedBoomFlightPlan>(json);
            if (null != oldVersion)
            {
                string schema = oldVersion.Schema;
                if (schema == SCHEMA)
                {
                    CropType = oldVersion.CropType;
                    ID = oldVersion.ID;
                    FieldID = oldVersion.FieldID;
                }
            }
        }

		internal static string LocationToJson(Location location)
		{
			// Invariant culture writes 45.5 as 45.5 rather than 45,5 on comma-decimal systems;
			// doubled braces emit literal braces.
			return string.Format(CultureInfo.InvariantCulture, "{{ \"Lat\": {0}, \"Lon\": {1}, \"Alt\": {2} ,  \"Dted\": {3}}}", location.Lat, location.Lon, location.Alt, location.Dted);
        }

        private static object GetWaypointProperty(IWaypoint waypoint, string key)
        {
            object value = null;
            // TryGetValue leaves value null when the key is absent, so callers get null instead of
            // an exception.
            waypoint.Properties.TryGetValue(key, out value);
            return value;
        }

		public override string ToJson()
    	{
		    var wps = Waypoints;
		    // A plan without waypoints serializes to an empty string, not a JSON object.
		    if (wps.Count == 0)
		    {
		        return string.Empty;
            }

            // Json.NET honors DataContract, so FieldAcres, lacking DataMember, is left out here
            // and written as Acres below.
            var json = JsonConvert.SerializeObject(this);

            var oldJson = new StringBuilder();

            oldJson.Append("{ \"Waypoints\": [");
            oldJson.Append(string.Join(",", wps.Select(x=> x.ToJson())));
            oldJson.Append("] ,");
			// Convert.ToInt32 rounds half to even, so 12.5 acres becomes 12 and 13.5 becomes 14.
			oldJson.Append(string.Format(" \"Acres\": {0},", Convert.ToInt32(FieldAcres)));
            oldJson.Append(" \"FlightZone\": ");
            oldJson.Append(flightZone.ToJson());
            oldJson.Append(" ,");
            oldJson.Append(" \"KeepInZone\": ");
            oldJson.Append(KeepInZone.ToJson());
            oldJson.Append(" ,");
            oldJson.Append(" \"KeepOutZones\": [");
            oldJson.Append(string.Join(",", KeepOutZones.Select(x => x.ToJson())));
            oldJson.Append("] ,");
			// Dropping the first character removes the serialized object's opening brace, so its
			// members and closing brace finish the hand-built object.
			oldJson.Append(json.Substring(1));

			// Parsing checks the assembled text is valid JSON and re-emits it indented.
			return JToken.Parse(oldJson.ToString()).ToString(Formatting.Indented);
		}
    }
}
