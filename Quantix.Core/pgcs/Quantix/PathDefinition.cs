/*
 * Path geometry with a database ID and last-flown text, built on GeometryDefinition. The internal
 * constructor gives defaults and a new GUID. FromJson requires a Coordinates array and copies the
 * other fields only when their keys exist. ToJson writes them back with Acres computed from the
 * points.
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
    public class PathDefinition : GeometryDefinition
    {
        public string LastFlown { get; set; }
        public long DssDatabaseId { get; set; }

        internal PathDefinition()
            : base()
        {
            // DssDatabaseId 0 and LastFlown "Never" apply only here. FromJson does not set them,
            // so a missing LastFlown key leaves it null.
            this.ID = Guid.NewGuid().ToString();
            this.DssDatabaseId = 0L;
            this.LastFlown = "Never";
            geometryType = GeometryType.PathDefinition;
        }

        /// <summary>
        /// Only Coordinates and the geometry type are set here; FromJson copies the remaining
        /// fields from whichever keys are present.
        /// </summary>
        private PathDefinition(JArray points)
        {
            geometryType = GeometryType.PathDefinition;
            foreach (var p in points.ToObject<LatLon[]>())
            {
                this.Coordinates.Add(new LatLon(p.Lat, p.Lon));
            }
        }

        public static PathDefinition FromJson(IDictionary<string, object> jsonObject)
        {
            // A missing ID gets a new GUID, so repeated loads of ID-less JSON give different IDs.
            var pathDefinition = new PathDefinition(jsonObject["Coordinates"] as JArray)
            {
                ID = (jsonObject.ContainsKey("ID") ? jsonObject["ID"].ToString() : Guid.NewGuid().ToString())
            };

            if (jsonObject.ContainsKey("Name"))
                pathDefinition.Name = jsonObject["Name"].ToString();

            if (jsonObject.ContainsKey("PreviousName"))
                pathDefinition.PreviousName = jsonObject["PreviousName"] != null ? jsonObject["PreviousName"].ToString() : "";

            // Int64.Parse throws FormatException when the value's text is not a whole number.
            if (jsonObject.ContainsKey("DssDatabaseId"))
                pathDefinition.DssDatabaseId = Int64.Parse(jsonObject["DssDatabaseId"].ToString());

            if (jsonObject.ContainsKey("LastFlown"))
                pathDefinition.LastFlown = jsonObject["LastFlown"].ToString();

            return pathDefinition;
        }

        public static PathDefinition FromJson(string json)
        {
            return PathDefinition.FromJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(json));
        }

        override public string ToJson()
        {
            // DssDatabaseId is written as a bare number and Acres with a '.' decimal point through
            // InvariantCulture. Name and PreviousName go through JsonText. A null LastFlown is
            // formatted as an empty string.
            return string.Format(CultureInfo.InvariantCulture, @"{{ ""ID"": ""{0}"", 
                        ""Name"": ""{1}"", 
                        ""PreviousName"": ""{2}"", 
                        ""Acres"": {3}, 
                        ""DssDatabaseId"": {4}, 
                        ""LastFlown"": ""{5}"", 
                        ""Coordinates"": [ {6} ] }}",
                ID, JsonText(Name), JsonText(PreviousName), Acres, DssDatabaseId, LastFlown, string.Join(",", this.Coordinates.Select(x => x.ToJson()))
            );
        }
    }
}
