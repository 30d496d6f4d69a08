/*
 * Models a transition made of a vertical leg from start to mid followed by a horizontal leg from
 * mid to end. Each constructor rebuilds the midpoint as a new waypoint and then runs configure.
 * configure tags all three points FF_TRANSITION, disables imaging and sets one straight-line
 * bearing. The forward-flight start is reported as mid rather than start, and formatting writes
 * the midpoint as JSON onto the end waypoint.
 */
using System;
using com.ixberel.portable.geo;
using com.ixberel.portable.geometry;

namespace com.ixberel.pgcs.Quantix
{
    class FFTransitionSegment : RouteSegment
    {
        #region Constructors

        public FFTransitionSegment(Waypoint start, Waypoint mid, Waypoint end) : base(start, end)
        {
            this.mid = new Waypoint(mid.Location, "", "");
            configure();
        }

        public FFTransitionSegment(LatLon start, LatLon mid, LatLon end)
            : base(start, end)
        {
            this.mid = new Waypoint(mid, "", "");
            configure();
        }

        public FFTransitionSegment(LatLon refrence, Vector start, Vector mid, Vector end)
            : base(refrence, start, end)
        {
            // mid is given in the refrence-based frame, with Y as northing and X as easting.
            this.mid = new Waypoint(Earth.LatLonFromNorthingEasting(refrence, new Tuple<double, double>(mid.Y, mid.X)), "", "");
            configure();
        }

        public FFTransitionSegment(LatLon refrence, Waypoint start, Vector mid, Vector end)
            : base(refrence, start, end)
        {
            this.mid = new Waypoint(Earth.LatLonFromNorthingEasting(refrence, new Tuple<double, double>(mid.Y, mid.X)), "", "");
            configure();
        }

        public FFTransitionSegment(LatLon refrence, Vector start, Vector mid, Waypoint end)
            : base(refrence, start, end)
        {
            this.mid = new Waypoint(Earth.LatLonFromNorthingEasting(refrence, new Tuple<double, double>(mid.Y, mid.X)), "", "");
            configure();
        }

        private void configure()
        {
            segmentType = SegmentType.FFTransition;
            start.Type = FF_TRANSITION;
            mid.Type = FF_TRANSITION;
            end.Type = FF_TRANSITION;

            imagingEnabled = false;

            SetBearing();
        }

        #endregion

        #region Properties

        #region First Class Properties

        public override bool hasMidpoint
        {
            get
            {
                return true;
            }
        }

        public override Waypoint mid { get; set; }

        /// <summary>
        /// The forward-flight part begins at mid, after the vertical leg.
        /// </summary>
        public override Waypoint startFF { get { return mid; } set { mid = value; } }

        public override Waypoint endFF { get { return end; } set { end = value; } }
        #endregion

        #endregion

        #region Functions

        #region First Class Functions

        /// <summary>
        /// Returns the length of the segment in meters.
        /// </summary>
        /// <returns></returns>
        public override double GetLength()
        {
            // Adds the climb or descent between start and mid to the ground distance from mid to
            // end; for example, start at 0 m, mid at 40 m and 200 m across gives 240. Any
            // horizontal offset between start and mid, and any altitude change between mid and
            // end, are not counted.
            return Math.Abs(mid.Location.Alt - start.Location.Alt) + Earth.DistanceBetween(mid.Location.LatLon, end.Location.LatLon);
        }

        /// <summary>
        /// Writes onto and returns the segment's own end waypoint; no sampled path is attached.
        /// </summary>
        public override Waypoint FormatSegmentAsWaypoint(int ID, int contingency)
        {
            end.ID = ID.ToString();
            end.Contingency = contingency.ToString();
            AddOrUpdateWaypointProperty(end, IMAGING_ENABLED, imagingEnabled);
            AddOrUpdateWaypointProperty(end, MIDPOINT, LocationToJson(mid.Location));

            return end;
        }

        protected override void SetBearing()
        {
            // Start and end share the start-to-end bearing, so the vertical leg already carries
            // the heading of the horizontal leg that follows.
            double bearing = Earth.BearingDegBetween(start.Location.LatLon, end.Location.LatLon);
            start.Bearing = bearing;
            end.Bearing = bearing;
        }

        #endregion

        #region Reflexive Functions

        #endregion

        #endregion
    }
}
