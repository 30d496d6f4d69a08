/*
 * Abstract base implementing IZone with every member left abstract, so CylinderZone and
 * PolygonZone each supply all zone behavior.
 */
using com.ixberel.portable.geo;

namespace com.ixberel.pgcs.FlightPlanManager
{
    public abstract class ZoneBase : IZone
    {
        public abstract bool IsKeepIn { get; set; }

        public abstract bool SatisfiesConstraint(Location location);

        public abstract bool SatisfiesConstraint(LatLon latLon);

        public abstract bool SatisfiesConstraint(double lat, double lon, double alt = 0);

        public abstract string ToJson();
        public abstract string Type { get; set; }
    }
}
