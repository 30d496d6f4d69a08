/*
 * Holds a flight plan, made of a field polygon, imaging settings, waypoints, keep-out zones, a
 * keep-in zone and a flight zone, and moves it to and from JSON. The full constructor copies
 * waypoints and zones, then derives a padded keep-in zone (unless one is supplied) and a flight
 * zone from the waypoints. The JSON constructor reads everything through
 * DeserializeFlightPlanBase, which picks CylinderZone or PolygonZone from each zone's Type, and
 * generates the keep-in zone only if the JSON lacks one. ToJson writes the collections by hand and
 * splices in the DataMember fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using com.ixberel.portable.geo;
using com.ixberel.pgcs.Quantix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace com.ixberel.pgcs.FlightPlanManager
{
    /// <summary>
    /// Newtonsoft honors the DataContract opt-in, so JsonConvert writes only the DataMember fields;
    /// ToJson adds waypoints, acres and zones by hand.
    /// </summary>
    [DataContract]
    public abstract class FlightPlanBase
    {
        /// <summary>
        /// Default keep-in padding in meters, passed to KeepInZoneGenerator.Generate as padMeters.
        /// </summary>
        public const int KEEP_IN_ZONE_PAD_DEFAULT = 150;

        protected IZone flightZone;

        public abstract string Schema { get; }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public string GcsVersion { get; private set; }

        [DataMember]
        public string ImagingUserType { get; private set; }

        [DataMember]
        public double ImagingOverlap { get; private set; }

        [DataMember]
        public double ImagingAGL { get; private set; }

        public IReadOnlyList<LatLon> Polygon
        {
            get { return (IReadOnlyList<LatLon>)polygon; }
        }

        /// <summary>
        /// Although private, it is written and read under the key "Polygon" because it carries
        /// DataMember.
        /// </summary>
        [DataMember(Name = "Polygon")]
        private IList<LatLon> polygon { get; set; }

        public IReadOnlyList<IZone> KeepOutZones
        {
            get { return (IReadOnlyList<IZone>)keepOutZones; }
        }

        public IZone KeepInZone
        {
            get { return keepInZone; }
        }

        public IReadOnlyList<IWaypoint> Waypoints
        {
            get { return (IReadOnlyList<IWaypoint>)waypoints; }
        }

        public int KeepInZonePad
        {
            get { return keepInZonePad; }
            // Changing the pad discards the current keep-in zone, even one supplied or loaded from
            // JSON, and regenerates it from the present waypoints; the flight zone is not rebuilt.
            set { keepInZonePad = value; CreateKeepInZone(); }
        }

        public IZone FlightZone
        {
            get { return flightZone; }
        }

        private IList<IWaypoint> waypoints;

        private int keepInZonePad;

        private IZone keepInZone;

        private IList<IZone> keepOutZones = new List<IZone>();

        /// <summary>
        /// Only the full constructor sets this, and JSON never supplies it, so a plan loaded from
        /// JSON writes Acres as 0.
        /// </summary>
        private double fieldAcres;

        /// <summary>
        /// Used by Newtonsoft; leaves the keep-in and flight zones null.
        /// </summary>
        [JsonConstructor]
        protected FlightPlanBase()
        {
            CommonInit();
        }

        protected FlightPlanBase(string name, string gcsVersion, string imagingUserType, double imagingOverlap, double imagingAGL, IList<LatLon> polygon)
        {
            Name = name;
            GcsVersion = gcsVersion;
            ImagingUserType = imagingUserType;
            ImagingOverlap = imagingOverlap;
            ImagingAGL = imagingAGL;
            this.polygon = polygon;
            CommonInit();
        }

        protected FlightPlanBase(string name, string gcsVersion, string imagingUserType, double imagingOverlap, double imagingAGL,
            IList<LatLon> polygon, double acres, IReadOnlyList<IWaypoint> waypoints, IZone keepInZone = null, IList<IZone> keepOutZones = null)
        {
            Name = name;
            GcsVersion = gcsVersion;
            ImagingUserType = imagingUserType;
            ImagingOverlap = imagingOverlap;
            ImagingAGL = imagingAGL;
            this.polygon = polygon;
            fieldAcres = acres;
            // CommonInit must run before the copy because it creates the waypoint list.
            CommonInit();
            foreach (var waypoint in waypoints)
            {
                this.waypoints.Add(waypoint);
            }
            this.keepOutZones = new List<IZone>();
            if (keepOutZones != null)
            {
                foreach (var keepOutZone in keepOutZones)
                {
                    this.keepOutZones.Add(keepOutZone);
                }
            }

            if (keepInZone != null)
            {
                this.keepInZone  = keepInZone;
            }
            // Both zones are derived from the waypoints, so they are built only after the copy; a
            // supplied keep-in zone is kept as is.
            ConditionallyCreateKeepinZone();
            CreateFlightZone();
        }

        private void CommonInit()
        {
            // The pad is not serialized, so every constructor starts from the default.
            keepInZonePad = KEEP_IN_ZONE_PAD_DEFAULT;
            keepOutZones = new List<IZone>();
            waypoints = new List<IWaypoint>();
        }

        /// <summary>
        /// The flight zone is not regenerated here; it exists only if the JSON carries one, while a
        /// missing keep-in zone is generated from the loaded waypoints.
        /// </summary>
        protected FlightPlanBase(string json)
        {
            CommonInit();
            DeserializeFlightPlanBase(json);
            ConditionallyCreateKeepinZone();
        }

        public virtual string ToJson()
        {
            var jsonString = JsonConvert.SerializeObject(this);
            var json = new StringBuilder();
            // The JSON is assembled by hand: waypoints, acres and zones come first, then the
            // serializer's output minus its opening brace, so the DataMember fields close the same
            // object; {"Name":"F1",...} is appended as "Name":"F1",...}.
            json.Append("{ \"Waypoints\": [");
            json.Append(string.Join(",", Waypoints.Select(x => x.ToJson())));
            json.Append("] ,");
            // Convert.ToInt32 rounds to nearest with ties to even, so 12.5 acres is written as 12
            // and 13.5 as 14.
            json.Append(string.Format(" \"Acres\": {0},", Convert.ToInt32(fieldAcres)));
            json.Append(" \"FlightZone\": ");
            json.Append(flightZone.ToJson());
            json.Append(" ,");
            json.Append(" \"KeepInZone\": ");
            json.Append(keepInZone.ToJson());
            json.Append(" ,");
            json.Append(" \"KeepOutZones\": [");
            json.Append(string.Join(",", KeepOutZones.Select(x => x.ToJson())));
            json.Append("] ,");
            json.Append(jsonString.Substring(1));
            return json.ToString();
        }

        private void CreateFlightZone()
        {
            double minAlt = double.MaxValue;
            double maxAlt = double.MinValue;
            foreach (var wpt in waypoints)
            {
                minAlt = Math.Min(wpt.Location.Alt, minAlt);
                maxAlt = Math.Max(wpt.Location.Alt, maxAlt);
            }

            var boundingBoxPoints = new List<LatLon>();

            foreach (var waypoint in waypoints)
            {
                boundingBoxPoints.Add(waypoint.Location.LatLon);
                // Arc waypoints add the points of their Path property, read as a JSON list of
                // LatLon, so the hull also covers those points.
                if (waypoint.Type == "Arc")
                {
                    var arcPoints = JsonConvert.DeserializeObject<List<LatLon>>(waypoint.Properties["Path"].ToString());
                    boundingBoxPoints.AddRange(arcPoints);
                }
            }

            // The flight zone is the convex hull of these points; the int casts truncate, so
            // altitudes 120.9 and 30.7 become 120 and 30. Type stays the PolygonZone default.
            flightZone = new PolygonZone()
            {
                IsKeepIn = false,
                Polygon = KeepInZoneGenerator.ConvexHull(boundingBoxPoints).ToList(),
                AltMax =  (int) maxAlt,
                AltMin =  (int) minAlt
            };
        }

        private void CreateKeepInZone()
        {
            keepInZone = null;
            ConditionallyCreateKeepinZone();
        }

        private void ConditionallyCreateKeepinZone()
        {
            if (keepInZone == null)
            {
                // Altitude bounds span the whole int range, so for altitudes within it only the
                // polygon limits the keep-in zone.
                keepInZone = new PolygonZone()
                {
                    IsKeepIn = true,
                    Polygon = KeepInZoneGenerator.Generate((IReadOnlyList<IWaypoint>)waypoints, keepInZonePad).ToList(),
                    AltMax =  int.MaxValue,
                    AltMin =  int.MinValue
                };
            }
        }

        protected void DeserializeFlightPlanBase(string json)
        {
            var deserializedFlightPlan = JsonConvert.DeserializeObject<DeserializedFlightPlanBase>(json);
            // Keep-out zones are always cleared, but the keep-in zone, waypoints and flight zone
            // are replaced only when the JSON has them; the scalar fields below are always
            // overwritten, so a missing one becomes null or 0.
            keepOutZones.Clear();
            if (deserializedFlightPlan.KeepOutZones != null)
            {
                foreach (JToken keepOutZone in deserializedFlightPlan.KeepOutZones)
                {
                    var zone = CreateNewZone(keepOutZone);
                    if (zone != null)
                    {
                        keepOutZones.Add(zone);
                    }
                }
            }
            if (deserializedFlightPlan.KeepInZone != null)
            {
                keepInZone = CreateNewZone(deserializedFlightPlan.KeepInZone);
            }
            if (deserializedFlightPlan.Waypoints != null)
            {
                waypoints.Clear();
                foreach (var waypoint in deserializedFlightPlan.Waypoints)
                {
                    // Each waypoint token is handed to Waypoint as a JSON string.
                    Waypoint wpt = new Waypoint(waypoint.ToString());
                    waypoints.Add(wpt);
                }                   
            }
            if (deserializedFlightPlan.FlightZone != null)
            {
                flightZone = CreateNewZone(deserializedFlightPlan.FlightZone);
            }

            Name = deserializedFlightPlan.Name;
            GcsVersion = deserializedFlightPlan.GcsVersion;
            ImagingUserType = deserializedFlightPlan.ImagingUserType;
            ImagingOverlap = deserializedFlightPlan.ImagingOverlap;
            ImagingAGL = deserializedFlightPlan.ImagingAGL;
            polygon = deserializedFlightPlan.Polygon;
        }

        /// <summary>
        /// Cylinder zones become CylinderZone, polygon and flight zones PolygonZone; an unknown
        /// type throws.
        /// </summary>
        private IZone CreateNewZone(JToken obj)
        {
            IZone result = null;
            var type = obj["Type"].ToString();

            switch (type)
            {
                case (ZoneType.Cylinder):
                {
                    result = JsonConvert.DeserializeObject<CylinderZone>(obj.ToString());
                    break;
                }
                case (ZoneType.Polygon):
                case (ZoneType.Flight):
                {
                    result = PolygonZone.FromJson(obj.ToString());
                    break;
                }
                default:
                {
                    throw new NotImplementedException();
                }
            }
            return result;
        }

        /// <summary>
        /// Zones stay raw JSON here because IZone is an interface Newtonsoft cannot create;
        /// CreateNewZone reads each zone's Type first and picks the class.
        /// </summary>
        private class DeserializedFlightPlanBase
        {
            public JArray KeepOutZones { get; set; }
            public JObject KeepInZone { get; set; }
            public JObject FlightZone { get; set; }
            public JArray Waypoints { get; set; }

            public string Name { get; set; }
            public string GcsVersion { get; set; }
            public string ImagingUserType { get; set; }
            public double ImagingOverlap { get; set; }
            public double ImagingAGL { get; set; }
            public IList<LatLon> Polygon { get; set; }
        }
    }
}
