using System;
using com.ixberel.portable.geo;

namespace com.ixberel.pgcs.Quantix
{
    /// <summary>
    /// A vertical climb from the ground: only the altitude difference counts toward its length.
    /// </summary>
    class TakeoffSegment : RouteSegment
    {

        #region Constructors

        /// <summary>
        /// Both ends are rebuilt from latitude and longitude alone, so the two can be told apart
        /// even when the same waypoint is passed for both.
        /// </summary>
        public TakeoffSegment(Waypoint start, Waypoint end) : base(new Waypoint(start.Location.LatLon, "", ""), new Waypoint(end.Location.LatLon, "", ""))
        {
            configure();
        }

        private void configure()
        {
            segmentType = SegmentType.Takeoff;
            start.Type = TAKEOFF;
            end.Type = TAKEOFF;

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
        /// There is no midpoint. Reads return null and assignments are discarded.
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
            return Math.Abs(end.Location.Alt - start.Location.Alt);
        }

        public override Waypoint FormatSegmentAsWaypoint(int ID, int contingency)
        {
            end.ID = ID.ToString();
            end.Contingency = contingency.ToString();
            AddOrUpdateWaypointProperty(end, IMAGING_ENABLED, imagingEnabled);

            return end;
        }

        protected override void SetBearing()
        {
            start.Bearing = 0;
            end.Bearing = 0;
        }

        #endregion

        #region Reflexive Functions

        #endregion

        #endregion
    }
}
