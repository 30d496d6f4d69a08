/*
 * Represents a field polygon that adds crop, database and last-flown details to the geometry
 * shared through GeometryDefinition. The internal constructor gives a new field defaults and a
 * fresh GUID. FromJson starts from the required Coordinates array and copies each other key only
 * when it is present. ToJson writes the same key names FromJson reads, plus Acres, which FromJson
 * ignores because Acres is always computed from Coordinates.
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
    public class AreaDefinition : GeometryDefinition
    {
        public string LastFlown { get; set; }
        public string CropType { get; set; }
        public long DssDatabaseId { get; set; }

        internal AreaDefinition()
            : base()
        {
            // Defaults for a new field. The empty OriginalBoundingBox makes UseFullPadding return
            // true, and it makes GetOriginalOrExistingBoundingBox fall back to the box computed
            // from Coordinates.
            this.ID = Guid.NewGuid().ToString();
            this.CropType = "Unknown";
            this.DssDatabaseId = 0L;
            this.LastFlown = "Never";
            this.OriginalBoundingBox = "";
            geometryType = GeometryType.AreaDefinition;
        }

        /// <summary>
        /// Only Coordinates and the geometry type are set here; FromJson fills the other fields
        /// from whichever keys are present.
        /// </summary>
        private AreaDefinition(JArray points)
        {
            geometryType = GeometryType.AreaDefinition;
            foreach (var p in points.ToObject<LatLon[]>())
            {
                this.Coordinates.Add(new LatLon(p.Lat, p.Lon));
            }
        }

        public static AreaDefinition FromJson(IDictionary<string, object> jsonObject)
        {
            // A missing Coordinates key throws KeyNotFoundException from the indexer. A missing ID
            // gets a fresh GUID, so two loads of the same ID-less JSON give different IDs.
            var areaDefinition = new AreaDefinition(jsonObject["Coordinates"] as JArray)
            {
                ID = (jsonObject.ContainsKey("ID") ? jsonObject["ID"].ToString() : Guid.NewGuid().ToString())
            };

            if (jsonObject.ContainsKey("Name"))
                areaDefinition.Name = jsonObject["Name"].ToString();

            if (jsonObject.ContainsKey("PreviousName"))
                areaDefinition.PreviousName = jsonObject["PreviousName"] != null ? jsonObject["PreviousName"].ToString() : "";

            if (jsonObject.ContainsKey("CropType"))
                areaDefinition.CropType = jsonObject["CropType"].ToString();

            // Int64.Parse throws FormatException when the value's text is not a whole number.
            if (jsonObject.ContainsKey("DssDatabaseId"))
                areaDefinition.DssDatabaseId = Int64.Parse(jsonObject["DssDatabaseId"].ToString());

            if (jsonObject.ContainsKey("OriginalBoundingBox"))
                areaDefinition.OriginalBoundingBox = jsonObject["OriginalBoundingBox"] != null ? jsonObject["OriginalBoundingBox"].ToString() : "";

            if (jsonObject.ContainsKey("LastFlown"))
                areaDefinition.LastFlown = jsonObject["LastFlown"].ToString();

            // Absent OriginalBoundingBox and PreviousName keys become empty strings. CropType and
            // LastFlown stay null when their keys are missing, unlike the internal constructor's
            // defaults.
            if (!jsonObject.ContainsKey("OriginalBoundingBox"))
                areaDefinition.OriginalBoundingBox = "";

            if (!jsonObject.ContainsKey("PreviousName"))
                areaDefinition.PreviousName = "";

            return areaDefinition;
        }

        public static AreaDefinition FromJson(string json)
        {
            return AreaDefinition.FromJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(json));
        }

        override public string ToJson()
        {
            // JsonText escapes quotes and backslashes and turns null into an empty string.
            // InvariantCulture writes Acres with a '.' decimal point on any device locale. Doubled
            // braces are the format escape for literal JSON braces.
            return string.Format(CultureInfo.InvariantCulture, @"{{ ""ID"": ""{0}"", 
                         ""Name"": ""{1}"", 
                         ""PreviousName"": ""{2}"", 
                         ""OriginalBoundingBox"": ""{3}"",
                         ""Acres"": {4}, 
                         ""DssDatabaseId"": {5}, 
                         ""CropType"": ""{6}"", 
                         ""LastFlown"": ""{7}"", 
                         ""Coordinates"": [ {8} ] }}",
                JsonText(ID), JsonText(Name), JsonText(PreviousName), JsonText(OriginalBoundingBox), Acres, DssDatabaseId, JsonText(CropType), JsonText(LastFlown), string.Join(",", this.Coordinates.Select(x => x.ToJson()))
            );
        }

    }
}
