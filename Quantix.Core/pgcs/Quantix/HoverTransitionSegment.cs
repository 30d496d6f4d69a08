/*
 * Models a transition made of a horizontal leg from start to mid followed by a vertical leg from
 * mid to end. Construction follows the same order as the other segments: mid is rebuilt, then
 * configure tags every point HOVER_TRANSITION, disables imaging and sets a single start-to-end
 * bearing. The forward-flight range runs from mid to end, and formatting adds the midpoint as JSON
 * to the end waypoint.
 */
using System;
using com.ixberel.portable.geo;
using com.ixberel.portable.geometry;

namespace com.ixberel.pgcs.Quantix
{
    class HoverTransitionSegment : RouteSegment
    {
        #region Constructors

        public HoverTransitionSegment(Waypoint start, Waypoint mid, Waypoint end) : base(start, end)
        {
            this.mid = new Waypoint(mid.Location, "", "");
            configure();
        }

        public HoverTransitionSegment(LatLon start, LatLon mid, LatLon end)
            : base(start, end)
        {
            this.mid = new Waypoint(mid, "", "");
            configure();
        }

        public HoverTransitionSegment(LatLon refrence, Vector start, Vector mid, Vector end)
            : base(refrence, start, end)
        {
            // mid is given relative to refrence, with Y as northing and X as easting.
            this.mid = new Waypoint(Earth.LatLonFromNorthingEasting(refrence, new Tuple<double, double>(mid.Y, mid.X)), "", "");
            configure();
        }


        public HoverTransitionSegment(LatLon refrence, Waypoint start, Vector mid, Vector end)
            : base(refrence, start, end)
        {
            this.mid = new Waypoint(Earth.LatLonFromNorthingEasting(refrence, new Tuple<double, double>(mid.Y, mid.X)), "", "");
            configure();
        }

        /// <summary>
        /// Only end's latitude/longitude is passed to the base, so the caller's end waypoint is not
        /// retyped and its altitude and other fields are not carried over.
        /// </summary>
        public HoverTransitionSegment(LatLon refrence, Vector start, Vector mid, Waypoint end)
            : base(refrence, start, new Waypoint(end.Location.LatLon, "", ""))
        {
            this.mid = new Waypoint(Earth.LatLonFromNorthingEasting(refrence, new Tuple<double, double>(mid.Y, mid.X)), "", "");
            configure();
        }

        private void configure()
        {
            segmentType = SegmentType.HoverTransition;
            start.Type = HOVER_TRANSITION;
            mid.Type = HOVER_TRANSITION;
            end.Type = HOVER_TRANSITION;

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
        /// The forward-flight range starts at mid, where the horizontal leg ends.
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
            // Adds the ground distance from start to mid to the altitude change from mid to end;
            // for example, 150 m across and a 30 m descent give 180.
            return Earth.DistanceBetween(start.Location.LatLon, mid.Location.LatLon) + Math.Abs(mid.Location.Alt - end.Location.Alt);
        }

        /// <summary>
        /// Stamps the ID, contingency, imaging flag and midpoint JSON onto the segment's own end
        /// waypoint and returns it.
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
            // Both ends share one heading, the start-to-end bearing.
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
