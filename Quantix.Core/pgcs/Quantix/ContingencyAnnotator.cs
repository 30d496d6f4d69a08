/*
 * Points every waypoint's Contingency at the ID of the second-to-last waypoint, including that
 * waypoint itself.
 */
using System.Collections.Generic;
using com.ixberel.pgcs.FlightPlanManager;
using com.ixberel.portable.geo;

namespace com.ixberel.pgcs.Quantix
{
    public class ContingencyAnnotator : IContingencyAnnotator
    {
        public void AnnotateFlightPlan(IReadOnlyList<IWaypoint> waypoints)
        {
            // Null or single-waypoint lists are left unchanged, since index Count - 2 would not
            // exist.
            if (null != waypoints && waypoints.Count >= 2)
            {
                var contingency = waypoints[waypoints.Count - 2];

                foreach (var waypoint in waypoints)
                {
                    waypoint.Contingency = contingency.ID;
                }
            }
        }
    }
}
