/*
 * Runs OptimalZoneRouter over a 300 by 500 m rectangle with fixed constraints, a plan generator
 * that adds only a takeoff and a land point, and flat terrain at 250 m, then checks the rows and
 * turns of the best route. It also checks that a router without terrain yields null, and the line
 * and polygon helpers on an integer square.
 */
using com.ixberel.portable;
using com.ixberel.portable.ClipperLib;
using com.ixberel.portable.geo;
using com.ixberel.portable.geo.zone;
using com.ixberel.portable.geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Quantix.Tests
{
    public class ZoneRoutingTests
    {
        // 100 m AGL, 60 degree camera, 12 % overlap: rows 101.6 m apart.
        private class Constraints : IZoneRouteConstraints
        {
            /// <summary>
            /// Worked from the class comment: the footprint is 2 × 100 × tan 30° ≈ 115.5 m, and 88
            /// % of it gives the 101.6 m row spacing, so a 300 m wide field takes three rows.
            /// </summary>
            public double CameraFieldOfView { get; set; } = 60;
            public double CameraAgl { get; set; } = 100;
            public int CameraDesiredSegmentOverlap { get; set; } = 12;
            public int VehicleMinTurningRadius { get; set; } = 65;
            public string VehicleHint { get; set; } = VehicleFamily.FIXED_WING;
            public int VehicleImageCaptureOnMinStabilizationDistance { get; set; } = 20;
            public int ArcPointsModulus { get; set; } = 3;
            public int MaxArcPointRadialSeparation { get; set; } = 15;
            public int VehicleMinSegmentLength { get; set; } = 5;
            /// <summary>
            /// The members left without an initializer are zero.
            /// </summary>
            public int VehicleKeepInZonePad { get; set; }
            public double VehicleMaxGrade { get; set; }
            public double VehicleMaxDistance { get; set; }
            public double VehicleTakeoffToAreaOfInterestMaxDistance { get; set; }
            public int VtolForwardFlightTransitionDistance { get; set; }
            public int VtolHoverTransitionDistance { get; set; }
            public int VtolTakeOffAgl { get; set; }
            public int VtolForwardFlightTransitionAgl { get; set; }
            public int VtolHoverTransitionAgl { get; set; }
            public int VtolPostForwardFlightTargetAgl { get; set; }
            public int VtolPreHoverTargetAgl { get; set; }
        }

        private class Generator : IFlightPlanGenerator
        {
            /// <summary>
            /// Launch and land paths are single points, so the route begins with a Takeoff and ends
            /// with a Land waypoint.
            /// </summary>
            public IReadOnlyList<IWaypoint> GetLaunchPath(LatLon takeoff, IWaypoint firstScanPoint, double radius) => new[] { new Waypoint(takeoff, WaypointType.Takeoff) };
            public IReadOnlyList<IWaypoint> GetLandPath(IWaypoint exitPoint, LatLon land, double radius) => new[] { new Waypoint(land, WaypointType.Land) };
            /// <summary>
            /// The route-plan callbacks do nothing here.
            /// </summary>
            public void OnRoutePlanExitGroundTrack(IWaypoint waypoint) { }
            public void OnRoutePlanEnterGroundTrack(IWaypoint waypoint) { }
            public void OnRoutePlanTurnSegment(IWaypoint waypoint) { }
            public void OnRoutePlanTurnSegmentStart(IWaypoint waypoint) { }
            public void OnRoutePlanTurnSegmentEnd(IWaypoint waypoint) { }
            public void OnRoutePlanTurnMidPoint(IWaypoint waypoint) { }
            public void OnRoutePlanTurnLineSegment(IWaypoint waypoint) { }
            public void OnRoutePlanTurnSegment(IReadOnlyList<IWaypoint> waypoints) { }
            public void OnRoutePlanComplete(IReadOnlyList<IWaypoint> waypoints) { }
            public IFlightPlanGenerator GetNewInstance() => new Generator();
        }

        // The test assembly is composed with the program, so this flat terrain stays out of it.
        [System.Composition.PartNotDiscoverable]
        private class Dted : IDtedProvider
        {
            /// <summary>
            /// Declared for the interface and never raised.
            /// </summary>
            public event OnEnsureDtedCoverageUpdate ensureDtedCoverageUpdate;
            public void EnsureCoverage(Tuple<double, double, double, double> nsew, bool hasInternetAccess, int padMeters = 0) { }
            public void EnsureCoverage(Tuple<double, double, double, double> nsew, bool hasInternetAccess, Tuple<double, double, double, double> padding) { }
            /// <summary>
            /// Coverage checks answer true for any area and padding.
            /// </summary>
            public bool CheckExistingCoverage(Tuple<double, double, double, double> nsew, int padMeters = 0) => true;
            public bool CheckExistingCoverage(Tuple<double, double, double, double> nsew, Tuple<double, double, double, double> padding) => true;
            public void InvokeEnsureDtedCoverageUpdate(IDtedProvider provider, Tuple<double, double, double, double> nsew, EnsureDtedCoverageStatus status) { }
            /// <summary>
            /// Flat ground at 250 m: with 100 m AGL the scan points sit at 350 m, as asserted
            /// below.
            /// </summary>
            public double GetDted(double lat, double lon) => 250;
            public bool Run { get; set; }
        }

        private static readonly LatLon Origin = new LatLon(40, -100);

        // A field 300 m east-west by 500 m north-south, south-west corner at Origin.
        private static List<LatLon> Field()
        {
            // Bearing 90 is east and 0 is north, so the corners run counter-clockwise from Origin.
            var east = Earth.ProjectLocationAlongBearing(Origin, 90, 300);
            return new List<LatLon> { Origin, east, Earth.ProjectLocationAlongBearing(east, 0, 500), Earth.ProjectLocationAlongBearing(Origin, 0, 500) };
        }

        // A 30 m radius turns in two arcs and a line; 65 m needs the tight turn past the next row.
        [Theory]
        [InlineData(30)]
        [InlineData(65)]
        public void OptimalRouteFliesRowsInsideTheFieldWithTurnaroundsBeyondTheRowEnds(int turningRadius)
        {
            var field = Field();
            // Takeoff and landing share one point 200 m south of the field.
            var takeoff = Earth.ProjectLocationAlongBearing(Origin, 180, 200);
            var constraints = new Constraints { VehicleMinTurningRadius = turningRadius };
            var router = new OptimalZoneRouter(new Generator(), new Dted(), field, takeoff, takeoff, constraints);

            var best = router.GetOptimalRoute().Result;

            // Rows run along the long side: three north-south rows, entry and exit each.
            Assert.Equal(6, best.BestScan.Count);
            // An angle that is a multiple of 180 keeps the rows north-south, along the 500 m side.
            Assert.True(best.Angle % 180 == 0);
            var box = Polyline.GetBoundingBox(field, 2);
            // The bounding box tuple is compared as north, south, east and west bounds, in that
            // order.
            Assert.All(best.BestScan, p => Assert.True(p.Location.Lat <= box.Item1 && p.Location.Lat >= box.Item2 && p.Location.Lon <= box.Item3 && p.Location.Lon >= box.Item4));
            Assert.All(best.BestScan, p => Assert.Equal(350, p.Location.Alt));
            Assert.Equal(WaypointType.Takeoff, best.BestRoute.First().Type);
            Assert.Equal(WaypointType.Land, best.BestRoute.Last().Type);

            // Each turnaround stays past the exit along the row heading and moves in small steps.
            var route = best.BestRoute.ToList();
            // Scan points come in entry and exit pairs, so odd indices are exits and the next
            // index is the following row's entry; each turn is the route slice between them, both
            // ends included.
            for (var row = 1; row < best.BestScan.Count - 1; row += 2)
            {
                var exit = best.BestScan[row];
                // The slice length is the entry's index minus the exit's, plus one, so both ends
                // are in it.
                var turn = route.GetRange(route.IndexOf(exit), route.IndexOf(best.BestScan[row + 1]) - route.IndexOf(exit) + 1);
                Assert.True(turn.Count > 4);
                for (var i = 1; i < turn.Count; i++)
                {
                    var ne = Earth.NorthingEastingFromLatLon(exit.Location.LatLon, turn[i].Location.LatLon);
                    // Projects the offset onto the exit heading: northing times cos plus easting
                    // times sin of the bearing; for bearing 0 this is the northing alone. A metre
                    // of slack allows rounding.
                    var ahead = ne.Item1 * Math.Cos(exit.Bearing.ToRadians()) + ne.Item2 * Math.Sin(exit.Bearing.ToRadians());
                    Assert.True(ahead > -1, $"turn point {i} is {-ahead:F0} m behind the row end");
                    // Consecutive points closer than 130 m show the turn is drawn in small steps.
                    Assert.True(Earth.DistanceBetween(turn[i - 1].Location.LatLon, turn[i].Location.LatLon) < 130);
                }
            }
        }

        [Fact]
        public void OptimalRouteIsNullWhenEveryTrialFails()
        {
            // Without a DTED provider every trial throws.
            var router = new OptimalZoneRouter(new Generator(), null, Field(), Origin, Origin, new Constraints());
            // Task.Run lets Wait bound the search at 30 s instead of blocking the test.
            var search = Task.Run(() => router.GetOptimalRoute().Result);
            Assert.True(search.Wait(TimeSpan.FromSeconds(30)));
            Assert.Null(search.Result);
        }

        [Fact]
        public void LegIsClippedAgainstThePolygon()
        {
            // Integer coordinates, as the clipping library takes them.
            var square = new List<IntPoint> { new IntPoint(0, 0), new IntPoint(100, 0), new IntPoint(100, 100), new IntPoint(0, 100) };

            // A horizontal leg at y = 40 from x = -50 to 150 crosses the square's sides at x = 0
            // and x = 100.
            var inside = LineSegment.IntersectsPolygon(new Point(-50, 40), new Point(150, 40), square);
            Assert.Equal(new[] { 0.0, 100.0 }, inside.Select(p => p.X).OrderBy(x => x));
            Assert.All(inside, p => Assert.Equal(40, p.Y));
            // The same leg at y = 140 passes above the square and meets nothing.
            Assert.Empty(LineSegment.IntersectsPolygon(new Point(-50, 140), new Point(150, 140), square));

            // A leg 5 m outside overlaps only once buffered by a larger tolerance.
            Assert.False(LineSegment.OverlapsPolygon(new Point(-50, 105), new Point(150, 105), square));
            // The same leg counts as overlapping once the tolerance argument is 10, which exceeds
            // its 5 unit gap.
            Assert.True(LineSegment.OverlapsPolygon(new Point(-50, 105), new Point(150, 105), square, 10));
        }
    }
}
