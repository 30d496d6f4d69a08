/*
 * Receives a read-only waypoint list and returns nothing; the composer exports implementations
 * shared.
 */
using System.Collections.Generic;
using com.ixberel.portable.geo;

namespace com.ixberel.pgcs.FlightPlanManager
{
    public interface IContingencyAnnotator
    {
        void AnnotateFlightPlan(IReadOnlyList<IWaypoint> waypoints);
    }
}
