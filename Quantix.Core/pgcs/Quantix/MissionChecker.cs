/*
 * Validates a finished route before it becomes a flight plan. SanityCheck runs terrain clearance
 * first, which throws one MissionError listing every point found too low. It then runs the grade
 * check, which only logs. Finally it checks the required segment types at the start and end of the
 * route, and each of these throws on the first mismatch. Because of this order, a route with both
 * a collision and a bad segment order reports the collision.
 */
using com.ixberel.portable;
using com.ixberel.portable.geo;
using System;
using System.Collections.Generic;

namespace com.ixberel.pgcs.Quantix
{
    using System.Collections.Generic;


    public class MissionChecker
    {
        public static void SanityCheck(List<RouteSegment> route, IDtedProvider dtedProvider, ZoneRouteConstraints zoneRouteConstraints)
        {
            CheckCollisions(route, dtedProvider, zoneRouteConstraints.VehicleCollisionBuffer);
            CheckGrade(route, zoneRouteConstraints.VehicleMaxGrade);
            CheckTakeoff(route);
            CheckLanding(route);
        }

        protected static void CheckGrade(List<RouteSegment> route, double vehicleMaxGrade)
        {
            int i = 0;
            foreach (RouteSegment segment in route)
            {
                if (segment.segmentType == SegmentType.Arc || segment.segmentType == SegmentType.Line)
                {
                    if (segment.GetLength() * (vehicleMaxGrade + 1 )/100 < System.Math.Abs(segment.GetDeltaAltitude()))
                    {
                        double delta_altitude = segment.GetDeltaAltitude();
                        double grade = System.Math.Abs(segment.GetDeltaAltitude() / segment.GetLength() * 100);
                        Logger.Instance.LogMessage("Error: segment " + i.ToString() + " grade to steep at " + grade.ToString() + "%");
                    }
                }
                // i counts every segment, not only lines and arcs, so the logged number is the
                // index in the whole route.
                i++;
            }
        }

        protected static void CheckCollisions(List<RouteSegment> route, IDtedProvider dtedProvider, int collisionBuffer)
        {
            List<LatLon> collisions = new List<LatLon>();

            foreach (RouteSegment segment in route)
            {
                if (segment.segmentType == SegmentType.Line)
                {
                    collisions.AddRange(CheckLineForCollisions(segment.start, segment.end, dtedProvider, collisionBuffer));
                }

                if (segment.segmentType == SegmentType.Arc)
                {
                    collisions.AddRange(CheckArcForCollisions(segment, dtedProvider, collisionBuffer));
                }
            }
            // Points from every segment are gathered first and raised together in a single error,
            // not at the first hit.
            if (collisions.Count > 0)
            {
                throw new MissionError(MissionErrorType.collisionError, "Line Colision", collisions);
            }


        }


        protected static List<LatLon> CheckLineForCollisions(Waypoint A, Waypoint B, IDtedProvider dtedProvider, int collisionBuffer)
        {
            List<LatLon> collisions = new List<LatLon>();

            double bearing = Earth.BearingDegBetween(A.Location.LatLon, B.Location.LatLon);
            double distance = Earth.DistanceBetween(A.Location.LatLon, B.Location.LatLon);
            double altitude = ((A.Location.Alt + B.Location.Alt) / 2);

            LatLon LineMiddle = Earth.ProjectLocationAlongBearing(A.Location.LatLon, bearing, distance / 2);

            double groundElevationAtMiddleOfLine = dtedProvider.GetDted(LineMiddle.Lat, LineMiddle.Lon);

            if (altitude - groundElevationAtMiddleOfLine < collisionBuffer)
            {
                collisions.Add(LineMiddle);
            }

            if (distance >= 20)
            {
                // The midpoint waypoint carries the interpolated altitude, so each half
                // interpolates from it in turn.
                Waypoint WP = new Waypoint(LineMiddle, "", "");
                WP.Location.Alt = altitude;
                WP.Location.Dted = groundElevationAtMiddleOfLine;
                collisions.AddRange(CheckLineForCollisions(A, WP, dtedProvider, collisionBuffer));
                collisions.AddRange(CheckLineForCollisions(WP, B, dtedProvider, collisionBuffer));
            }

            return collisions;
        }

        protected static List<LatLon> CheckArcForCollisions(RouteSegment arc, IDtedProvider dtedProvider, int collisionBuffer)
        {
            List<LatLon> collisions = new List<LatLon>();

            return collisions;
        }

        /// <summary>
        /// The route must open with Takeoff, FFTransition, Line. A route with fewer than three
        /// segments throws ArgumentOutOfRangeException from the indexer rather than MissionError.
        /// </summary>
        protected static void CheckTakeoff(List<RouteSegment> route)
        {
            if (route[0].segmentType != SegmentType.Takeoff)
            {
                throw new MissionError(MissionErrorType.segmentOrderError, "Segment at index 0 is not of segment type Takeoff");
            }
            if (route[1].segmentType != SegmentType.FFTransition)
            {
                throw new MissionError(MissionErrorType.segmentOrderError, "Segment at index 1 is not of segment type FF Transition");
            }
            if (route[2].segmentType != SegmentType.Line)
            {
                throw new MissionError(MissionErrorType.segmentOrderError, "Segment at index 2 is not of segment type Line");
            }

        }

        /// <summary>
        /// Mirror of CheckTakeoff: the route must close with Line, HoverTransition, Landing, and
        /// also needs at least three segments.
        /// </summary>
        protected static void CheckLanding(List<RouteSegment> route)
        {
            int lastIndex = route.Count - 1;
            if (route[lastIndex].segmentType != SegmentType.Landing)
            {
                throw new MissionError(MissionErrorType.segmentOrderError, "Segment at index " + lastIndex.ToString() + " is not of segment type Landing");
            }
            if (route[lastIndex - 1].segmentType != SegmentType.HoverTransition)
            {
                throw new MissionError(MissionErrorType.segmentOrderError, "Segment at index " + (lastIndex - 1).ToString() + " is not of segment type Hover Transition");
            }
            if (route[lastIndex - 2].segmentType != SegmentType.Line)
            {
                throw new MissionError(MissionErrorType.segmentOrderError, "Segment at index " + (lastIndex - 2).ToString() + " is not of segment type Line");
            }

        }

    }
}
