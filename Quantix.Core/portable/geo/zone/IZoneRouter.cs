/*
 * Declares the routing contract: a start point, a zone outline and constraints go in, and a
 * read-only waypoint list comes out.
 */
using System.Collections.Generic;

namespace com.ixberel.portable.geo.zone
{
  public interface IZoneRouter
  {
    IReadOnlyList<IWaypoint> GetRoute(
      LatLon start
      , IEnumerable<LatLon> zone
      , IZoneRouteConstraints zoneRouteConstraints
      , double direction = 90);
  }
}
