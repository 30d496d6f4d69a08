using System;
using com.ixberel.portable.geo;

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

        /// <summary>
        /// Matches ZoneType.Cylinder, which CreateNewZone reads.
        /// </summary>
        public override string Type { get; set; } = "Cylinder";
    }
}
