using System;
using com.ixberel.portable.geo;
using com.ixberel.portable.geometry;

namespace com.ixberel.pgcs.Quantix
{
    /// <summary>
    /// One leg of a route, from start to end. A segment becomes one waypoint, its end, typed with
    /// the segment's type string; MissionStitcher.WaypointsToSegments reads those strings back.
    /// </summary>
    public abstract class RouteSegment
    {
        #region Constants

        public const string LINE = "Line";
        public const string ARC = "Arc";
        public const string LAND = "Land";
        public const string FF_TRANSITION = "FFTransition";
        public const string HOVER_TRANSITION = "HoverTransition";
        public const string TAKEOFF = "Takeoff";

        public const string IMAGING_ENABLED = "ImagingEnabled";
        public const string MIDPOINT = "Midpoint";
        public const string ARC_NUM_REVS = "ArcNumRevs";

        #endregion

        #region Variables

        public Waypoint start;
        public Waypoint end;

        public bool imagingEnabled;

        /// <summary>
        /// Extra full laps flown on an arc, added by the altitude passes when a climb or descent
        /// needs more distance.
        /// </summary>
        public int numRevs;

        #endregion

        #region Constructors

        /// <summary>
        /// Keeps the given waypoints, not copies.
        /// </summary>
        protected RouteSegment(Waypoint start, Waypoint end)
        {
            this.start = start;
            this.end = end;
        }

        protected RouteSegment(LatLon start, LatLon end)
            : this(new Waypoint(start, "", ""), new Waypoint(end, "", ""))
        {
        }

        /// <summary>
        /// Vectors are metres from the reference, X easting and Y northing.
        /// </summary>
        protected RouteSegment(LatLon refrence, Vector start, Vector end)
            : this(ToWaypoint(refrence, start), ToWaypoint(refrence, end))
        {
        }

        protected RouteSegment(LatLon refrence, Waypoint start, Vector end)
            : this(start, ToWaypoint(refrence, end))
        {
        }

        protected RouteSegment(LatLon refrence, Vector start, Waypoint end)
            : this(ToWaypoint(refrence, start), end)
        {
        }

        #endregion

        #region Properties

        #region First Class Properties

        public SegmentType segmentType { get; protected set; }

        public abstract bool hasMidpoint { get; }

        public abstract Waypoint mid { get; set; }

        /// <summary>
        /// Where forward flight starts and ends on this segment.
        /// </summary>
        public abstract Waypoint startFF { get; set; }

        public abstract Waypoint endFF { get; set; }

        #endregion

        #endregion

        #region Functions

        #region First Class Functions

        /// <summary>
        /// Returns the length of the segment in meters.
        /// </summary>
        public abstract double GetLength();

        public abstract Waypoint FormatSegmentAsWaypoint(int ID, int contingency);

        protected abstract void SetBearing();

        /// <summary>
        /// Altitude change from start to end, negative on a descent.
        /// </summary>
        public double GetDeltaAltitude()
        {
            return end.Location.Alt - start.Location.Alt;
        }

        #endregion

        #region Reflexive Functions

        protected static void AddOrUpdateWaypointProperty(Waypoint waypoint, string key, object value)
        {
            waypoint.Properties[key] = value;
        }

        protected static string LocationToJson(Location location)
        {
            return FlightPlan.LocationToJson(location);
        }

        /// <summary>
        /// The sweep in radians from one angle to another, turning in the given direction:
        /// clockwise is positive and counterclockwise negative. On compass bearings that is the
        /// turn itself. On math angles (counterclockwise from east, as Atan2 gives) each value is
        /// the signed rotation of the other direction, so the shorter of the two is still the
        /// rotation to apply. From 350° to 10° clockwise is 20°, counterclockwise -340°.
        /// </summary>
        protected static double CalculateArcDistance(double fromRad, double toRad, Rotation direction)
        {
            double sweep = Polyline.mod(toRad - fromRad, 2 * Math.PI);
            return direction == Rotation.Clockwise ? sweep : sweep - 2 * Math.PI;
        }

        private static Waypoint ToWaypoint(LatLon refrence, Vector vector)
        {
            return new Waypoint(Earth.LatLonFromNorthingEasting(refrence, new Tuple<double, double>(vector.Y, vector.X)), "", "");
        }

        #endregion

        #endregion
    }
}
