using System.Collections.Generic;

namespace com.ixberel.portable.geo
{
    /// <summary>
    /// Callback sink used while building routes. CreateArc reports each turn point individually,
    /// then the whole arc as a list.
    /// </summary>
    public interface IFlightPlanGenerator
    {
        /// <summary>
        /// Generate a launch path, an IReadOnlyList of waypoints, starting at the given takeoff point and glides onto the first scan point according to the given radius.
        /// </summary>
        /// <param name="takeoff"></param>
        /// <param name="firstScanPoint"></param>
        /// <param name="radius"></param>
        /// <returns></returns>
        IReadOnlyList<IWaypoint> GetLaunchPath(LatLon takeoff, IWaypoint firstScanPoint, double radius);

        /// <summary>
        /// Generate a land path, an IReadOnlyList of waypoints, starting at the given exitPoint and glides onto a landing point at the given land lat/lon on the given radius.
        /// </summary>
        /// <param name="exitPoint"></param>
        /// <param name="land"></param>
        /// <param name="radius"></param>
        /// <returns></returns>
        IReadOnlyList<IWaypoint> GetLandPath(IWaypoint exitPoint, LatLon land, double radius);

        void OnRoutePlanExitGroundTrack(IWaypoint waypoint);
        void OnRoutePlanEnterGroundTrack(IWaypoint waypoint);
        /// <summary>
        /// Called for every generated arc point, including points of extra revolutions.
        /// </summary>
        void OnRoutePlanTurnSegment(IWaypoint waypoint);
        void OnRoutePlanTurnSegmentStart(IWaypoint waypoint);
        void OnRoutePlanTurnSegmentEnd(IWaypoint waypoint);
        void OnRoutePlanTurnMidPoint(IWaypoint waypoint);
        void OnRoutePlanTurnLineSegment(IWaypoint waypoint);
        /// <summary>
        /// Called with a complete arc after its points were reported individually, so
        /// implementations receive the same points twice.
        /// </summary>
        void OnRoutePlanTurnSegment(IReadOnlyList<IWaypoint> waypoints);
        void OnRoutePlanComplete(IReadOnlyList<IWaypoint> waypoints);

        IFlightPlanGenerator GetNewInstance();
    }
}
