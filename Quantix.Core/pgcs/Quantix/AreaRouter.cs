/*
 * Plans a back-and-forth coverage route over a polygon by trying many scan-line angles and keeping
 * the best one. GetRoute stores the polygon, takeoff, landing and constraints in instance fields,
 * and the later steps read those fields, so they must be set before any scan is built.
 * GetOptimalRoute sweeps a range of angles. For each angle, GetScanLinesAtGivenAngle cuts parallel
 * lines across the polygon and ConnectRoute joins them with turnarounds between takeoff and
 * landing. Each candidate is wrapped in a MissionRoute so its scan-line count and length can be
 * compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.ixberel.pgcs.Quantix
{
    using portable.ClipperLib;
    using portable.geo;
    using portable.geometry;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class AreaRouter : MissionRouter
    {
        public override List<RouteSegment> GetRoute(List<LatLon> points, LatLon takeOff, LatLon land, ZoneRouteConstraints zoneRouteConstraints)
        {
            this.points = points;
            this.takeOff = takeOff;
            this.land = land;
            this.zoneRouteConstraints = zoneRouteConstraints;

            MissionRoute optimalRoute = null;

            // The coarse pass covers the full circle in 5-degree steps, which is 72 angles from 0
            // through 355.
            optimalRoute = GetOptimalRoute(0, 360, 5);


            // The fine pass uses 0.5-degree steps within 5 degrees of the coarse winner. With a
            // coarse best of 40, it tries 35, 35.5 and so on up to 44.5, which is 20 angles. The
            // coarse pass must have found at least one angle with scan lines, or optimalRoute is
            // null here.
            optimalRoute = GetOptimalRoute(optimalRoute.Angle - 5, optimalRoute.Angle + 5, .5);

            return optimalRoute.Route;
        }

        private MissionRoute GetRouteAtAngle(double angle)
        {
            List<RouteSegment> scan = GetScanLinesAtGivenAngle(angle);
            List<RouteSegment> route = ConnectRoute(this.takeOff, scan, this.land);
            double length = MissionRouter.GetRouteLength(route);
            return new MissionRoute(route, scan, length, angle);
        }

        /// <summary>
        /// Tries count evenly spaced angles from startAngle, where count is range/increment rounded
        /// up. Angles whose scan comes back empty are skipped without building a route. If every
        /// angle is skipped, null is returned.
        /// </summary>
        private MissionRoute GetOptimalRoute(double startAngle, double endAngle, double increment)
        {
            MissionRoute optimalRoute = null;
            double angle = startAngle;

            double range = endAngle - startAngle;
            int count = (int)(range / increment);

            // Rounds count up, so endAngle itself is never tried. A range of 10 at step 3 gives
            // (int)3.33 = 3, and 9 < 10 bumps it to 4, so the angles are 0, 3, 6 and 9.
            if ((count * increment) < range)
            {
                count++;
            }

            for (int i = 0; i < count; i++)
            {
                List<RouteSegment> scan = GetScanLinesAtGivenAngle(angle);
                if (scan.Count == 0)
                {
                    angle += increment;
                    continue;
                }
                List<RouteSegment> route = ConnectRoute(this.takeOff, scan, this.land);
                double length = MissionRouter.GetRouteLength(route);

                MissionRoute missionRoute = new MissionRoute(route, scan, length, angle);

                if (optimalRoute == null)
                {
                    optimalRoute = missionRoute;
                }
                else if (missionRoute.Scan.Count < optimalRoute.Scan.Count)          // fewer scan lines wins
                {
                    optimalRoute = missionRoute;
                }
                else if (missionRoute.Scan.Count == optimalRoute.Scan.Count && missionRoute.Length < optimalRoute.Length)
                {
                    optimalRoute = missionRoute;
                }

                angle += increment;

            }

            return optimalRoute;

        }
        /// <summary>
        /// Returns imaging-enabled segments in flight order. Rows step rightward, perpendicular to
        /// the attack bearing and rowSpacing apart, and the direction alternates so consecutive
        /// lines run opposite ways.
        /// </summary>
        private List<RouteSegment> GetScanLinesAtGivenAngle(double attackAngle = 90)
        {
            var scanLines = new List<RouteSegment>();

            double attackBearing = Polyline.NormalizeBearing(attackAngle);
            double attackBearingOpposite = Polyline.NormalizeBearing(attackBearing + 180);

            const double OOBMargin = 10; // In Polyline.GetBoundingBox; give bounding box a margin

            var boundingBox = Polyline.GetBoundingBox(points, OOBMargin);

            var topLeft = new LatLon(boundingBox.Item1, boundingBox.Item3);
            var bottomRight = new LatLon(boundingBox.Item2, boundingBox.Item4);
            // The box center is found by travelling half the diagonal distance from the top-left
            // corner toward the bottom-right.
            var boundingBoxAttackBearing = Earth.BearingDegBetween(topLeft, bottomRight);
            var boundingBoxDist = Earth.DistanceBetween(topLeft, bottomRight);
            var halfBoundingBoxDist = boundingBoxDist / 2.0;
            var boundingBoxCenter = Earth.ProjectLocationAlongBearing(topLeft, boundingBoxAttackBearing, halfBoundingBoxDist);

            // We start at the middle of the bounding box and project to the left of the attackAngle for half
            // the length of the bounding box. The first scan line runs from there half that length forwards
            // and backwards along the attackAngle, so it starts outside of the polygon.

            double rowSpacing = MissionRouter.GetRowSpacing(zoneRouteConstraints);
            var clipperPolygon = GetClipperPolygon(points);
            var rightEarthTurnBearing = Polyline.NormalizeBearing(attackBearing + 90);
            var leftEarthTurnBearing = Polyline.NormalizeBearing(rightEarthTurnBearing + 180);
            var westPoint = Earth.ProjectLocationAlongBearing(boundingBoxCenter, leftEarthTurnBearing, halfBoundingBoxDist);
            var westPointUp = Earth.ProjectLocationAlongBearing(westPoint, attackBearing, halfBoundingBoxDist);
            var westPointDown = Earth.ProjectLocationAlongBearing(westPoint, attackBearingOpposite, halfBoundingBoxDist);

            bool foundFirstLine = false;
            double scanBearing = attackBearing;
            // Both loops share this row budget because row is never reset. A diagonal of 1000 with
            // spacing 40 allows (int)(25 + 2) = 27 rows in total.
            int maxRows = (int)(boundingBoxDist / rowSpacing + 2);
            int row = 0;

            // First, lets find the first scan line. We do this by progressively moving the line to the right
            // until we find an intersection with the polygon.
            for (; !foundFirstLine && row < maxRows; row++)
            {
                var intersectBounds = MissionRouter.IntersectsPolygon(westPointUp, westPointDown, clipperPolygon);

                // Fewer than two intercepts is treated as no crossing.
                if (intersectBounds.Count > 1)
                {
                    // Found an intersection with the polygon? Generate a line along the intercepts.
                    var middleScanLine = GenerateLineSegmentFromIntercepts(intersectBounds, scanBearing, westPoint.Lat);

                    middleScanLine.imagingEnabled = true;
                    scanLines.Add(middleScanLine);
                    foundFirstLine = true;
                    // Flips the direction for the next row. The 0.01 tolerance compares the two
                    // bearings as doubles instead of testing exact equality.
                    scanBearing = Math.Abs(scanBearing - attackBearing) < .01 ? attackBearingOpposite : attackBearing;
                }
                else
                {
                    // Still not inside the polygon
                    westPointUp = Earth.ProjectLocationAlongBearing(westPointUp, rightEarthTurnBearing, rowSpacing);
                    westPoint = Earth.ProjectLocationAlongBearing(westPoint, rightEarthTurnBearing, rowSpacing);
                    westPointDown = Earth.ProjectLocationAlongBearing(westPointDown, rightEarthTurnBearing, rowSpacing);
                }
            }

            // Now that we've got the first scan line, check the next one, etc...
            for (; foundFirstLine && row < maxRows; row++)
            {
                // Check one row further.
                westPoint = Earth.ProjectLocationAlongBearing(westPoint, rightEarthTurnBearing, rowSpacing);
                westPointUp = Earth.ProjectLocationAlongBearing(westPointUp, rightEarthTurnBearing, rowSpacing);
                westPointDown = Earth.ProjectLocationAlongBearing(westPointDown, rightEarthTurnBearing, rowSpacing);
                var intersectBounds = MissionRouter.IntersectsPolygon(westPointUp, westPointDown, clipperPolygon);

                // Scanning stops at the first row after the first hit that has fewer than two
                // intercepts, so the scan lines always come from one run of adjacent rows.
                if (intersectBounds.Count > 1)
                {
                    // Add it to list of scan lines and loop
                    var middleScanLine = GenerateLineSegmentFromIntercepts(intersectBounds, scanBearing, westPoint.Lat);
                    middleScanLine.imagingEnabled = true;
                    scanLines.Add(middleScanLine);
                    scanBearing = Math.Abs(scanBearing - attackBearing) < .01 ? attackBearingOpposite : attackBearing;
                }
                else
                {
                    // If there's no intersection, we've gone past the polygon, and are done.
                    foundFirstLine = false;
                }
            }

            return scanLines;
        }


        /// <summary>
        /// Emits, in order, the leg from takeoff to the first line's start, then each scan line
        /// followed by the turnaround segments to the next line's start, then the last line and the
        /// leg to land. For 3 scan lines this gives takeoff leg, scan 0, turn, scan 1, turn, scan
        /// 2, land leg. At least one scan line is needed, which GetOptimalRoute ensures by skipping
        /// empty scans.
        /// </summary>
        private List<RouteSegment> ConnectRoute(LatLon takeoff, List<RouteSegment> scan_segments, LatLon land)
        {
            var completeRoute = new List<RouteSegment>();

            completeRoute.Add(new LineSegment(new Waypoint(takeOff, "", ""), scan_segments[0].start));

            int number_segments = scan_segments.Count;

            for (int i = 0; i < number_segments - 1; i++)
            {
                completeRoute.Add(scan_segments[i]);
                completeRoute.AddRange(GetTurnaround(scan_segments[i].end, scan_segments[i + 1].start, zoneRouteConstraints));
            }

            completeRoute.Add(scan_segments[number_segments - 1]);
            completeRoute.Add(new LineSegment(scan_segments[number_segments - 1].end, new Waypoint(land, "", "")));

            return completeRoute;

        }

    }

    /// <summary>
    /// Holds one candidate: the full connected route, its scan lines on their own (their count
    /// ranks candidates first), the total length, and the angle that produced it. The properties
    /// are get-only.
    /// </summary>
    class MissionRoute
    {

        public MissionRoute(List<RouteSegment> route, List<RouteSegment> scan, double length, double angle)
        {
            this.Route = route;
            this.Scan = scan;
            this.Length = length;
            this.Angle = angle;
        }
        public List<RouteSegment> Scan { get; }
        public List<RouteSegment> Route { get; }

        public double Length { get; }

        public double Angle { get; }

    }
}
