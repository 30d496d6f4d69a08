/*
 * Decides whether a point obeys the zone with an even-odd ray cast over the lat/lon vertex ring
 * plus an AltMin to AltMax check, inverted for keep-out zones; all five DataMember properties go
 * into its JSON.
 */
using System.Collections.Generic;
using com.ixberel.pgcs.Quantix;
using com.ixberel.portable.geo;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System;

namespace com.ixberel.pgcs.FlightPlanManager
{
    [DataContract]
    public partial class PolygonZone : ZoneBase
    {
        [DataMember]
        public int AltMin { get; set; }

        [DataMember]
        public int AltMax { get; set; }

        [DataMember]
        public IList<LatLon> Polygon { get; set; }

        [DataMember]
        public override bool IsKeepIn { get; set; }

        public override bool SatisfiesConstraint(Location location)
        {
            return SatisfiesConstraint(location.LatLon.Lat, location.LatLon.Lon, location.Alt);
        }

        /// <summary>
        /// With altitude 0, a zone whose AltMin is above 0 counts the point as outside.
        /// </summary>
        public override bool SatisfiesConstraint(LatLon latLon)
        {
            return SatisfiesConstraint(latLon.Lat, latLon.Lon, 0);
        }

        /// <summary>
        /// Inside means within the polygon (ray casting on lat/lon, which suits field-sized zones)
        /// and from AltMin to AltMax; a keep-in zone is satisfied inside, a keep-out zone outside.
        /// </summary>
        public override bool SatisfiesConstraint(double lat, double lon, double alt = 0)
        {
            var inside = false;
            // j trails i by one, starting at the last vertex, so every edge, including the closing
            // one, is tested once; an empty Polygon leaves inside false.
            for (int i = 0, j = Polygon.Count - 1; i < Polygon.Count; j = i++)
            {
                var a = Polygon[i];
                var b = Polygon[j];
                // An edge counts when it straddles the point's latitude and crosses it east of the
                // point; the straddle test also rules out flat edges before the division. In the
                // unit square, point (0.5, 0.5) crosses only the edge at lon 1, so one toggle
                // makes it inside.
                if ((a.Lat > lat) != (b.Lat > lat) && lon < (b.Lon - a.Lon) * (lat - a.Lat) / (b.Lat - a.Lat) + a.Lon)
                {
                    inside = !inside;
                }
            }
            inside = inside && alt >= AltMin && alt <= AltMax;
            return IsKeepIn ? inside : !inside;
        }

        public override string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static PolygonZone FromJson(string json)
        {
            return JsonConvert.DeserializeObject<PolygonZone>(json);
        }

        [DataMember]
        public override string Type { get; set; } = "Polygon";
    }
}
