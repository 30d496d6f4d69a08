namespace com.ixberel.pgcs.Quantix
{
    /// <summary>
    /// Why a route failed its checks: it comes too close to the terrain, or its segments are not
    /// in the order takeoff and landing need.
    /// </summary>
    public enum MissionErrorType
    {
        collisionError,
        segmentOrderError
    }
}
