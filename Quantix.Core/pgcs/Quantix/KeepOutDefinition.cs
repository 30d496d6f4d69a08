/*
 * Keep-out polygon built on GeometryDefinition. It is created empty with a fresh GUID, or from a
 * JSON dictionary whose Coordinates array is required. Only ID, Name, PreviousName and the points
 * are read. ToJson writes these back with an Acres value computed from the points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.ixberel.portable.geo;

namespace com.ixberel.pgcs.Quantix
{
    public class KeepOutDefinition : GeometryDefinition
    {
        internal KeepOutDefinition()
            : base()
        {
            this.ID = Guid.NewGuid().ToString();
            geometryType = GeometryType.KeepOutDefinition;
        }

        private KeepOutDefinition(JArray points)
        {
            geometryType = GeometryType.KeepOutDefinition;
            foreach (var p in points.ToObject<LatLon[]>())
            {
                this.Coordinates.Add(new LatLon(p.Lat, p.Lon));
            }
        }

        public static KeepOutDefinition FromJson(IDictionary<string, object> jsonObject)
        {
            // A missing ID gets a new GUID. A missing PreviousName stays null, and ToJson writes
            // that as an empty string through JsonText.
            var keepOutDefinition = new KeepOutDefinition(jsonObject["Coordinates"] as JArray)
            {
                ID = (jsonObject.ContainsKey("ID") ? jsonObject["ID"].ToString() : Guid.NewGuid().ToString())
            };

            if (jsonObject.ContainsKey("Name"))
                keepOutDefinition.Name = jsonObject["Name"].ToString();

            if (jsonObject.ContainsKey("PreviousName"))
                keepOutDefinition.PreviousName = jsonObject["PreviousName"] != null ? jsonObject["PreviousName"].ToString() : "";

            return keepOutDefinition;
        }

        public static KeepOutDefinition FromJson(string json)
        {
            return KeepOutDefinition.FromJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(json));
        }

        override public string ToJson()
        {
            // Name and PreviousName are escaped through JsonText. InvariantCulture writes Acres
            // with a '.' decimal point.
            return string.Format(CultureInfo.InvariantCulture, @"{{ ""ID"": ""{0}"", 
                        ""Name"": ""{1}"", 
                        ""PreviousName"": ""{2}"", 
                        ""Acres"": {3}, 
                        ""Coordinates"": [ {4} ] }}",
                ID, JsonText(Name), JsonText(PreviousName), Acres, string.Join(",", this.Coordinates.Select(x => x.ToJson()))
            );
        }

    }
}
