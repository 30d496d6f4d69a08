namespace com.ixberel.pgcs.Quantix
{
    /// <summary>
    /// The kind of a route segment, which MissionChecker reads to test the segment order.
    /// </summary>
    public enum SegmentType
    {
        Takeoff,
        FFTransition,
        Line,
        Arc,
        HoverTransition,
        Landing
    }
}
