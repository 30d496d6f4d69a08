/*
 * Holds the shared waypoint state and moves it to and from JSON. The scalar fields and Location
 * are written as hand-built text and read back through Json.NET into a Waypoint, and CopyFrom
 * moves the values across. The Properties dictionary travels separately: GetPropertiesJson writes
 * it, and SetPropertiesFromJson cuts its object out of the text by counting braces and parses it.
 * The copy constructor and the JSON constructor both take this path.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace com.ixberel.portable.geo
{
    [DataContract]
    public abstract class WaypointBase : IWaypoint
    {
        protected Location location;

        #region Constructor

        protected WaypointBase()
        {
            location = new Location(0, 0, 0, 0);
        }

        protected WaypointBase(LatLon latlon, string type = "", string id = "")
        {
            location = new Location(latlon, 0, 0);
            Type = type;
            ID = id;
        }

        protected WaypointBase(Location location, string type = "", string id = "")
        {
            this.location = location;
            Type = type;
            ID = id;
        }

        /// <summary>
        /// CopyFrom shares that's Location object by reference. Properties is then rebuilt from
        /// that's default ToJson, so the copy gets a new dictionary without any "Path" entry.
        /// </summary>
        public WaypointBase(WaypointBase that)
        {
            CopyFrom(that);
            SetPropertiesFromJson(that.ToJson());
        }

        protected WaypointBase(string json)
        {
            SetFromJson(json);
        }

        #endregion
        
        #region Properties
        [DataMember]
        public string ID { get; set; } = string.Empty;

        [DataMember]
        public string Type { get; set; } = string.Empty;

        [DataMember]
        public double Bearing { get; set; }

        [DataMember]
        public Location Location
        {
            get
            {
                return location;
            }

            set
            {
                location = value;
            }
        }

        [DataMember]
        public string Contingency { get; set; } = string.Empty;

        /// <summary>
        /// This is not a DataMember, so Json.NET ignores it, and the hand-written Properties
        /// methods carry it instead.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
        #endregion

        #region Methods
        /// <summary>
        /// Bearing is copied here even though ToJson never writes it. Properties is left alone.
        /// </summary>
        protected void CopyFrom(IWaypoint source)
        {
            ID = source.ID;
            Type = source.Type;
            Bearing = source.Bearing;
            Location = source.Location;
            Contingency = source.Contingency;
        }

        #region JsonSerialization

        protected virtual string GetPropertiesJson()
        {
            return GetPropertiesJson(new List<string>());
        }
            
        /// <summary>
        /// Keys in excludeKeys are skipped. Each value is turned to a string first, so values must
        /// be non-null. Text starting with [ or { is inlined raw, bools are lowercased, and the
        /// listed numeric types use the invariant culture. Everything else, long included, is
        /// quoted without escaping. Example: {n: 3, ok: true, s: x} gives "Properties": { "n": 3,
        /// "ok": true, "s": "x" }.
        /// </summary>
        protected virtual string GetPropertiesJson(List<string> excludeKeys)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\"Properties\": { ");

            var props = new List<string>();
            foreach(var k in Properties)
            {
                if(excludeKeys.Contains(k.Key))
                {
                    continue;
                }

                var val = k.Value.ToString().Trim();
                if (val.StartsWith("[") || val.StartsWith("{"))
                    props.Add("\"" + k.Key + "\": " + val);
                else if (k.Value is bool)
                    props.Add("\"" + k.Key + "\": " + k.Value.ToString().ToLower());
                else if (k.Value is double || k.Value is int || k.Value is float || k.Value is short || k.Value is byte)
                    props.Add(string.Format(CultureInfo.InvariantCulture, "\"{0}\": {1}", k.Key, k.Value));
                else
                    props.Add(string.Format("\"{0}\": \"{1}\"", k.Key, k.Value));
            }

            sb.Append(string.Join(", ", props));
            
            sb.Append(" }");

            return sb.ToString();
        }

        /// <summary>
        /// The default serializer for the Properties object flattens every value to a string so we need another way to retain basic type info.
        /// This is better than checking the delimeters in the string. Less reliable and more code but only needs to work for our JSON.
        /// </summary>
        /// <param name="json"></param>
        protected virtual void SetPropertiesFromJson(string json)
        {
            // Ordinal search, so the key must match exactly, including the colon directly after
            // the quote.
            int propertiesIndex = json.IndexOf("\"Properties\":", System.StringComparison.Ordinal);

            if(propertiesIndex < 0)
            {
                return;
            }

            int startBraces = 0;
            int endBraces = 0;

            int nextChar = propertiesIndex;
            int lastIndex = json.Length;
            
            int startSegment = 0;
            int endSegment = 0;

            // Counting starts at the first { after the key and stops when closes equal opens. For
            // { "a": { "b": 1 } } that is after two of each, so nested objects stay whole. Braces
            // inside string values are counted too. If they never balance, endSegment stays 0 and
            // Substring gets a negative length and throws.
            for(; nextChar < lastIndex; ++nextChar)
            {
                var current = json[nextChar];
                if(current == '{')
                {
                    ++startBraces;
                    if(startSegment == 0)
                    {
                        startSegment = nextChar;
                    }
                }
                else if(current == '}')
                {
                    ++endBraces;
                    if(startBraces > 0 && startBraces == endBraces)
                    {
                        endSegment = nextChar + 1;
                        break;
                    }
                }
            }

            // Json.NET returns nested objects and arrays as tokens whose text starts with { or [,
            // which GetPropertiesJson writes back raw.
            var deserializedProperties = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                json.Substring(startSegment, endSegment - startSegment));

            if(deserializedProperties != null)
            {
                Properties = deserializedProperties;
            }
        }

        public virtual void FromJson(string json)
        {
            SetFromJson(json);
        }

        protected void SetFromJson(string json)
        {
            // Only DataMember properties are filled here. Bearing is read if present, but ToJson
            // does not write it.
            Waypoint toCopy = JsonConvert.DeserializeObject<Waypoint>(json);

            CopyFrom(toCopy);
            SetPropertiesFromJson(json);
        }

        /// <summary>
        /// We can't just rely on the default serializer because we actually need to override how
        /// some properties are persisted, like Location .. we only need an abridged version since
        /// the full version mostly returns computed properties from the 3 stored properties
        /// </summary>
        /// <returns></returns>
        public virtual string ToJson()
        {
            // The "Path" entry is left out by default; ToJsonWithArcPath is the variant that keeps
            // it.
            var propertyExcludeList = new List<string>();
            propertyExcludeList.Add("Path");

            return ToJson(propertyExcludeList);
        }

        public virtual string ToJsonWithArcPath()
        {
            return ToJson(new List<string>());
        }

        public virtual string ToJson(List<string> propertyExcludeList)
        {
            // String fields are inserted between quotes without escaping, so a quote inside ID,
            // Contingency or Type ends the value early.
            StringBuilder sb = new StringBuilder("{ ");
            sb.AppendFormat("\"{0}\": \"{1}\"", nameof(ID), ID);
            sb.Append(", ");
            sb.AppendFormat("\"{0}\": \"{1}\"", nameof(Contingency), Contingency);
            sb.Append(", ");
            sb.AppendFormat("\"{0}\": \"{1}\"", nameof(Type), Type);
            sb.Append(",");
            sb.AppendFormat("\"{0}\": {1}", nameof(Location), ToJson(Location));
            sb.Append(",");
            sb.Append(GetPropertiesJson(propertyExcludeList));
            sb.Append(" }");

            return sb.ToString();
        }

        /// <summary>
        /// Agl is not written; Alt is written as a number instead. Example: Dted 100 and Agl 50
        /// write Alt 150. Reading that back gives Agl 0, and Alt returns the stored 150 rather than
        /// the sum.
        /// </summary>
        private static string ToJson(Location location)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{{ \"{0}\": {1}, \"{2}\": {3}, \"{4}\": {5}, \"{6}\": {7} }}",
                nameof(Location.Lat),
                location.Lat,
                nameof(Location.Lon),
                location.Lon,
                nameof(Location.Alt),
                location.Alt,
                nameof(Location.Dted),
                location.Dted
            );
        }
        #endregion
        #endregion
    }
}
