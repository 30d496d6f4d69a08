/*
 * Models a purely vertical landing leg between two waypoints with no midpoint. Construction copies
 * the ends' positions and altitudes. configure then tags both ends LAND, disables imaging and
 * fixes both bearings at zero. Length is just the altitude change, and formatting stamps the ID,
 * contingency and imaging flag onto the end waypoint.
 */
using System;
using com.ixberel.portable.geo;

namespace com.ixberel.pgcs.Quantix
{
    class LandingSegment : RouteSegment
    {

        #region Constructors

        /// <summary>
        /// Both ends are rebuilt from latitude, longitude and altitude, so the caller's waypoints are
        /// not retyped here.
        /// </summary>
        public LandingSegment(Waypoint start, Waypoint end) : base(new Waypoint(start.Location.LatLon, "", ""), new Waypoint(end.Location.LatLon, "", ""))
        {
            // Altitudes are copied after the base call because the rebuilt waypoints were created
            // from latitude/longitude alone.
            this.start.Location.Alt = start.Location.Alt;
            this.end.Location.Alt = end.Location.Alt;
            configure();
        }

        public LandingSegment(LatLon start, LatLon end)
            : base(start, end)
        {
            configure();
        }

        private void configure()
        {
            segmentType = SegmentType.Landing;
            start.Type = LAND;
            end.Type = LAND;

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
        /// No midpoint: reads return null and writes are ignored, matching hasMidpoint.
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
            // Only the vertical distance counts; for example, 60 m down to 0 m gives 60,
            // regardless of any horizontal gap between the two points.
            return Math.Abs(start.Location.Alt - end.Location.Alt);
        }

        /// <summary>
        /// Mutates and returns the segment's own end waypoint; no midpoint or path is attached.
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
            // No heading is derived for a landing; both ends are set to 0.
            start.Bearing = 0;
            end.Bearing = 0;
        }

        #endregion

        #region Reflexive Functions

        #endregion

        #endregion
    }
}
