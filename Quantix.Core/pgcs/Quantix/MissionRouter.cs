using System;
using System.Collections.Generic;
using System.Linq;
using com.ixberel.portable.ClipperLib;
using com.ixberel.portable.geo;
using com.ixberel.portable.geometry;

namespace com.ixberel.pgcs.Quantix
{
    /// <summary>
    /// Base of the routers: the row spacing, the polygon and leg intersections on Clipper's
    /// whole-metre grid, and the paths that join legs. Every join is a turn, a line and a turn on
    /// the minimum turning radius, the shortest of the four such paths, into a straight run of the
    /// stabilization distance on the bearing of the waypoint it reaches. Each segment of a path
    /// starts on a new waypoint, so building it never retypes the waypoint that ends the segment
    /// before.
    /// </summary>
    public abstract class MissionRouter
    {
        #region Variables

        /// <summary>
        /// Turns sweeping less than this, or less than this short of a full circle, are left out.
        /// </summary>
        private const double MIN_TURN_DEGREES = 5;

        protected List<LatLon> points;
        protected LatLon takeOff;
        protected LatLon land;
        protected ZoneRouteConstraints zoneRouteConstraints;

        #endregion

        #region Functions

        #region First Class Functions

        public abstract List<RouteSegment> GetRoute(List<LatLon> points, LatLon takeOff, LatLon land, ZoneRouteConstraints zoneRouteConstraints);

        public static double GetRouteLength(List<RouteSegment> route)
        {
            return route.Sum(segment => segment.GetLength());
        }

        /// <summary>
        /// The camera footprint across the track less the side overlap: 110 m AGL with a 60°
        /// field of view and 60% overlap gives 2 × 110 × tan 30° × 0.4, about 50.8 m.
        /// </summary>
        public static double GetRowSpacing(ZoneRouteConstraints constraints)
        {
            return constraints.CameraAgl * Math.Tan(constraints.CameraFieldOfView.ToRadians() / 2) * 2 * (1 - constraints.CameraDesiredSideOverlap);
        }

        public static List<IntPoint> GetClipperPolygon(List<LatLon> polygon)
        {
            return polygon.Select(point => new IntPoint(Longitude.ToMeters(point.Lon), Latitude.ToMeters(point.Lat))).ToList();
        }

        /// <summary>
        /// The points of the pieces of the line from start to end that lie inside the polygon.
        /// </summary>
        public static List<Point> IntersectsPolygon(LatLon start, LatLon end, List<IntPoint> polygon)
        {
            return com.ixberel.portable.geo.zone.LineSegment.IntersectsPolygon(start, end, polygon);
        }

        /// <summary>
        /// A line from the first to the last intercept along the bearing. The row latitude is the
        /// hint for turning northings back into latitudes.
        /// </summary>
        public static RouteSegment GenerateLineSegmentFromIntercepts(List<Point> intercepts, double bearing, double hintLat)
        {
            double radians = bearing.ToRadians();
            var ordered = intercepts.OrderBy(point => point.X * Math.Sin(radians) + point.Y * Math.Cos(radians))
                .Select(point => new Waypoint(new LatLon(Latitude.FromMeters(point.Y, hintLat), Longitude.FromMeters(point.X)), "", "")).ToList();
            return new LineSegment(ordered.First(), ordered.Last());
        }

        /// <summary>
        /// The path from the end of one leg to the start of the next.
        /// </summary>
        public IEnumerable<RouteSegment> GetTurnaround(Waypoint legEnd, Waypoint nextStart, ZoneRouteConstraints constraints)
        {
            return GetAtoB(legEnd, nextStart, constraints);
        }

        /// <summary>
        /// Takeoff, the transition to forward flight and a climb line, each of the last two one
        /// forward-flight transition distance long toward the first leg, then an orbit and the
        /// path to the leg.
        /// </summary>
        public static IEnumerable<RouteSegment> GetLaunchPath(Waypoint takeoff, Waypoint firstLegStart, ZoneRouteConstraints constraints)
        {
            LatLon launch = takeoff.Location.LatLon;
            double bearing = Earth.BearingDegBetween(launch, firstLegStart.Location.LatLon);
            var transitionEnd = new Waypoint(Earth.ProjectLocationAlongBearing(launch, bearing, constraints.VtolForwardFlightTransitionDistance), "", "");
            var climb = new LineSegment(StartAt(transitionEnd), new Waypoint(Earth.ProjectLocationAlongBearing(transitionEnd.Location.LatLon, bearing, constraints.VtolForwardFlightTransitionDistance), "", ""));

            var path = new List<RouteSegment>();
            path.Add(new TakeoffSegment(takeoff, takeoff));
            path.Add(new FFTransitionSegment(new Waypoint(launch, "", ""), new Waypoint(launch, "", ""), transitionEnd));
            path.Add(climb);
            path.AddRange(GetOrbit(climb.end, constraints));
            path.AddRange(GetAtoB(path.Last().end, firstLegStart, constraints));
            return path;
        }

        /// <summary>
        /// The path to an orbit two hover transition distances short of the landing point, on the
        /// bearing from the last leg to it, then the let-down line, the transition to hover over
        /// the landing point and the landing.
        /// </summary>
        public static IEnumerable<RouteSegment> GetLandPath(Waypoint lastLegEnd, Waypoint land, ZoneRouteConstraints constraints)
        {
            LatLon landing = land.Location.LatLon;
            double bearing = Earth.BearingDegBetween(lastLegEnd.Location.LatLon, landing);
            var transitionStart = new Waypoint(Earth.ProjectLocationAlongBearing(landing, bearing + 180, constraints.VtolHoverTransitionDistance), "", "");
            var orbitEntry = new Waypoint(Earth.ProjectLocationAlongBearing(transitionStart.Location.LatLon, bearing + 180, constraints.VtolHoverTransitionDistance), "", "");
            orbitEntry.Bearing = bearing;

            var path = new List<RouteSegment>(GetAtoB(lastLegEnd, orbitEntry, constraints));
            path.AddRange(GetOrbit(orbitEntry, constraints));
            path.Add(new LineSegment(StartAt(path.Last().end), transitionStart));
            path.Add(new HoverTransitionSegment(StartAt(transitionStart), new Waypoint(landing, "", ""), new Waypoint(landing, "", "")));
            path.Add(new LandingSegment(land, land));
            return path;
        }

        /// <summary>
        /// The shortest path from a, on its bearing, to a straight run of the stabilization
        /// distance into b on b's bearing: a turn, a line and a turn, or three turns, each on the
        /// minimum turning radius, right or left. A line between turns one way and then the other
        /// needs the turning circles two radii apart, and three turns need the outer circles
        /// closer than four.
        /// </summary>
        public static IEnumerable<RouteSegment> GetAtoB(Waypoint a, Waypoint b, ZoneRouteConstraints constraints)
        {
            double r = constraints.VehicleMinTurningRadius;
            double startBearing = a.Bearing;
            double endBearing = b.Bearing;
            LatLon runIn = Earth.ProjectLocationAlongBearing(b.Location.LatLon, endBearing + 180, constraints.VehicleImageCaptureOnMinStabilizationDistance);

            Func<List<RouteSegment>> shortest = null;
            double shortestLength = double.MaxValue;
            Action<double, Func<List<RouteSegment>>> consider = (length, path) =>
            {
                if (length < shortestLength)
                {
                    shortestLength = length;
                    shortest = path;
                }
            };
            // 1 turns right (clockwise), -1 left.
            foreach (int[] turns in new[] { new[] { 1, 1 }, new[] { -1, -1 }, new[] { 1, -1 }, new[] { -1, 1 } })
            {
                LatLon first = Earth.ProjectLocationAlongBearing(a.Location.LatLon, startBearing + 90 * turns[0], r);
                LatLon second = Earth.ProjectLocationAlongBearing(runIn, endBearing + 90 * turns[1], r);
                double between = Earth.DistanceBetween(first, second);
                double centres = Earth.BearingDegBetween(first, second);
                if (turns[0] == turns[1] || between >= 2 * r)
                {
                    // The line leaves the first circle and meets the second on this bearing.
                    double heading = centres + (turns[0] == turns[1] ? 0 : turns[0] * Radians.ToDegrees(Math.Asin(2 * r / between)));
                    double firstSweep = Sweep(turns[0], startBearing, heading);
                    double secondSweep = Sweep(turns[1], heading, endBearing);
                    LatLon lineStart = Earth.ProjectLocationAlongBearing(first, heading - 90 * turns[0], r);
                    LatLon lineEnd = Earth.ProjectLocationAlongBearing(second, heading - 90 * turns[1], r);
                    consider((Math.Abs(firstSweep) + Math.Abs(secondSweep)).ToRadians() * r + Earth.DistanceBetween(lineStart, lineEnd), () =>
                    {
                        var path = new List<RouteSegment>();
                        AddTurn(path, a, first, firstSweep, r);
                        path.Add(new LineSegment(StartAt(path.Count > 0 ? path.Last().end : a), new Waypoint(IsTurn(secondSweep) ? lineEnd : runIn, "", "")));
                        AddTurn(path, a, second, secondSweep, r);
                        return path;
                    });
                }
                if (turns[0] == turns[1] && between < 4 * r)
                {
                    // The middle turn goes the other way, on a circle touching both.
                    foreach (int side in new[] { 1, -1 })
                    {
                        LatLon middle = Earth.ProjectLocationAlongBearing(first, centres + side * Radians.ToDegrees(Math.Acos(between / (4 * r))), 2 * r);
                        double toMiddle = Earth.BearingDegBetween(first, middle);
                        double fromMiddle = Earth.BearingDegBetween(middle, second);
                        double firstSweep = Sweep(turns[0], startBearing - 90 * turns[0], toMiddle);
                        double middleSweep = Sweep(-turns[0], toMiddle + 180, fromMiddle);
                        double secondSweep = Sweep(turns[0], fromMiddle + 180, endBearing - 90 * turns[0]);
                        consider((Math.Abs(firstSweep) + Math.Abs(middleSweep) + Math.Abs(secondSweep)).ToRadians() * r, () =>
                        {
                            var path = new List<RouteSegment>();
                            AddTurn(path, a, first, firstSweep, r);
                            AddTurn(path, a, middle, middleSweep, r);
                            AddTurn(path, a, second, secondSweep, r);
                            return path;
                        });
                    }
                }
            }
            List<RouteSegment> joined = shortest();
            joined.Add(new LineSegment(StartAt(joined.Count > 0 ? joined.Last().end : a), b));
            return joined;
        }

        #endregion

        #region Reflexive Functions

        /// <summary>
        /// A full circle to the right of the entry's bearing, as two half circles back to the
        /// entry. The altitude passes climb or descend on it, adding laps, when the straight
        /// distance is too short, and take it out when it is not needed.
        /// </summary>
        private static IEnumerable<RouteSegment> GetOrbit(Waypoint entry, ZoneRouteConstraints constraints)
        {
            double r = constraints.VehicleMinTurningRadius;
            LatLon orbitPoint = Earth.ProjectLocationAlongBearing(entry.Location.LatLon, entry.Bearing + 90, r);
            ArcSegment first = GetArc(entry, orbitPoint, 180, r);
            return new List<RouteSegment> { first, GetArc(first.end, orbitPoint, 180, r) };
        }

        /// <summary>
        /// An arc round the orbit point from where the waypoint lies, sweeping the given degrees,
        /// clockwise when positive; its mid waypoint is halfway.
        /// </summary>
        private static ArcSegment GetArc(Waypoint from, LatLon orbitPoint, double sweep, double radius)
        {
            double radial = Earth.BearingDegBetween(orbitPoint, from.Location.LatLon);
            return new ArcSegment(StartAt(from),
                new Waypoint(Earth.ProjectLocationAlongBearing(orbitPoint, radial + sweep / 2, radius), "", ""),
                new Waypoint(Earth.ProjectLocationAlongBearing(orbitPoint, radial + sweep, radius), "", ""));
        }

        /// <summary>
        /// Adds the turn round the orbit point from the end of the path (or from the given
        /// waypoint when the path is empty), unless it is too small or too near a full circle.
        /// </summary>
        private static void AddTurn(List<RouteSegment> path, Waypoint from, LatLon orbitPoint, double sweep, double radius)
        {
            if (IsTurn(sweep))
            {
                path.Add(GetArc(path.Count > 0 ? path.Last().end : from, orbitPoint, sweep, radius));
            }
        }

        /// <summary>
        /// The turn from one bearing to another, clockwise (positive) when direction is 1 and
        /// counterclockwise (negative) when it is -1.
        /// </summary>
        private static double Sweep(int direction, double from, double to)
        {
            return direction * Polyline.mod(direction * (to - from), 360);
        }

        private static bool IsTurn(double sweep)
        {
            return Math.Abs(sweep) > MIN_TURN_DEGREES && Math.Abs(sweep) < 360 - MIN_TURN_DEGREES;
        }

        /// <summary>
        /// A new waypoint where the given one lies, on the same bearing.
        /// </summary>
        private static Waypoint StartAt(Waypoint waypoint)
        {
            return new Waypoint(waypoint.Location.LatLon, "", "") { Bearing = waypoint.Bearing };
        }

        #endregion

        #endregion
    }
}
