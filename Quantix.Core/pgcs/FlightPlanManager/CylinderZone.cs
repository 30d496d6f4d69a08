using System;
using com.ixberel.portable.geo;
using Newtonsoft.Json;

namespace com.ixberel.pgcs.FlightPlanManager
{
    public partial class CylinderZone : ZoneBase
    {
        /// <summary>
        /// Unlike PolygonZone, altitudes here are doubles.
        /// </summary>
        public double AltMax { get; set; }

        public double AltMin { get; set; }

        public LatLon Center { get; set; }

        public double Radius { get; set; }

        public override bool IsKeepIn { get; set; }

        public override bool SatisfiesConstraint(Location location)
        {
            return SatisfiesConstraint(location.LatLon.Lat, location.LatLon.Lon, location.Alt);
        }

        /// <summary>
        /// Checks at altitude 0, as PolygonZone does.
        /// </summary>
        public override bool SatisfiesConstraint(LatLon latLon)
        {
            return SatisfiesConstraint(latLon.Lat, latLon.Lon, 0);
        }

        /// <summary>
        /// Inside means within Radius meters of Center and from AltMin to AltMax; a keep-in zone is
        /// satisfied inside, a keep-out zone outside.
        /// </summary>
        public override bool SatisfiesConstraint(double lat, double lon, double alt = 0)
        {
            var inside = Earth.DistanceBetween(Center, new LatLon(lat, lon)) <= Radius && alt >= AltMin && alt <= AltMax;
            return IsKeepIn ? inside : !inside;
        }

        public override string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Matches ZoneType.Cylinder, which CreateNewZone reads.
        /// </summary>
        public override string Type { get; set; } = "Cylinder";
    }
}
