/*
 * Zone contract: SatisfiesConstraint tells whether a point obeys the zone, with the answer flipped
 * by IsKeepIn, and FlightPlanBase matches Type against ZoneType when rebuilding zones from JSON.
 */
using com.ixberel.portable.geo;

namespace com.ixberel.pgcs.FlightPlanManager
{
    public interface IZone
    {
        bool IsKeepIn { get; set; }

        bool SatisfiesConstraint(Location location);

        bool SatisfiesConstraint(LatLon latLon);

        bool SatisfiesConstraint(double lat, double lon, double alt = 0);

        string ToJson();

        string Type { get; set; }
    }

    public static class ZoneType
    {
        public const string Polygon = "Polygon";
        public const string Cylinder = "Cylinder";
        public const string Flight = "Flight";
    }
}
