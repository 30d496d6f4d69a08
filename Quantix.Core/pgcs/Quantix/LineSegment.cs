/*
 * Models a straight route leg between two waypoints with no midpoint. Every constructor hands the
 * ends to the base class and then runs configure, which tags both LINE, disables imaging and gives
 * both ends the start-to-end bearing. Length is the ground distance between the ends, ignoring
 * altitude. Formatting stamps the ID, contingency and imaging flag onto the end waypoint and
 * returns it.
 */
using System;
using com.ixberel.portable.geo;
using com.ixberel.portable.geometry;

namespace com.ixberel.pgcs.Quantix
{
    public class LineSegment : RouteSegment
    {

        #region Constructors

        public LineSegment(Waypoint start, Waypoint end) : base(start, end)
        {
            configure();
        }

        public LineSegment(LatLon start, LatLon end)
            : base(start, end)
        {
            configure();
        }

        /// <summary>
        /// The vectors are offsets from refrence in the same east/north frame the other segments
        /// use.
        /// </summary>
        public LineSegment(LatLon refrence, Vector start, Vector end)
            : base(refrence, start, end)
        {
            configure();
        }


        public LineSegment(LatLon refrence, Waypoint start, Vector end)
            : base(refrence, start, end)
        {
            configure();
        }

        public LineSegment(LatLon refrence, Vector start, Waypoint end)
            : base(refrence, start, end)
        {
            configure();
        }

        private void configure()
        {
            segmentType = SegmentType.Line;
            start.Type = LINE;
            end.Type = LINE;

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
                return false;
            }
        }

        /// <summary>
        /// Reads return null and writes are ignored, matching hasMidpoint being false.
        /// </summary>
        public override Waypoint mid
        {
            get
                {return null;}
            set
                { }
        }

        public override Waypoint startFF { get { return start; } set { start = value; } }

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
            // Ground distance only; a change in altitude between start and end adds nothing.
            return Earth.DistanceBetween(start.Location.LatLon, end.Location.LatLon); ;
        }

        /// <summary>
        /// Mutates and returns the segment's own end waypoint rather than a copy.
        /// </summary>
        public override Waypoint FormatSegmentAsWaypoint(int ID, int contingency)
        {
            end.ID = ID.ToString();
            end.Contingency = contingency.ToString();
            AddOrUpdateWaypointProperty(end, IMAGING_ENABLED, imagingEnabled);

            return end;
        }

        protected override void SetBearing()
        {
            // One bearing serves both ends, since a straight leg keeps a single heading
            // throughout.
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
