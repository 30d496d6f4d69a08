using com.ixberel.portable.geo;

namespace com.ixberel.pgcs.Quantix
{
    /// <summary>
    /// A vertical climb from the ground: a landing leg flown upward, whose ends are takeoff points.
    /// </summary>
    class TakeoffSegment : LandingSegment
    {
        public TakeoffSegment(Waypoint start, Waypoint end) : base(start, end)
        {
            segmentType = SegmentType.Takeoff;
            this.start.Type = TAKEOFF;
            this.end.Type = TAKEOFF;
        }
    }
}
