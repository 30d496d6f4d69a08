/*
 * Tests the mission planner over generated terrain. Serve writes a DTED level 1 cell that Cell
 * builds into the map-services folder. The lazy terrain then fetches that cell once through the
 * composed DTED provider, for every test that reads Terrain. Field builds a 400 by 300 m rectangle
 * from JSON, and Plan flies it from and back to Home with the same arguments the field tests pass
 * to FieldManager. Rows collects the imaging waypoints, so plans are compared row by row. The
 * cases are one field, several stitched geometries, resuming, partitions, JSON round trips, the
 * checker's errors, arc geometry, and the DTED provider alone.
 */
using com.ixberel.pgcs.Quantix;
using com.ixberel.portable;
using com.ixberel.portable.geo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Quantix.Tests
{
    /// <summary>
    /// Flight planning through MissionPlanner as FieldManager calls it, over terrain
    /// from DTED cells that the composed DTED provider fetches from the map-services replacement.
    /// </summary>
    public class FlightPlanningTests
    {
        /// <summary>
        /// Home is south-west of the fields whose south-west corner is at 47.5, 8.5, and it lies
        /// west of the ridge at 8.9° E.
        /// </summary>
        internal static readonly LatLon Home = new LatLon(47.497, 8.497);

        /// <summary>
        /// The cell at 47° to 48° N, 8° to 9° E: 300 m, rising a metre for each post (3") north
        /// and each post east, with a 500 m ridge three posts wide at 8.9° E.
        /// </summary>
        private static readonly Lazy<IDtedProvider> terrain = new Lazy<IDtedProvider>(() =>
        {
            // Column counts posts east and row counts posts north, 1200 to a degree. Column 1080
            // is 8 + 1080/1200 = 8.9° E, and columns 1079 to 1081 are raised by 500 m.
            Serve(47, 8, (column, row) => 300 + column + row + (Math.Abs(column - 1080) <= 1 ? 500 : 0));
            var provider = Composition.Container.GetInstance<IDtedProvider>();
            // The box is north, south, east, west, and true makes the provider fetch the cell so
            // planning has terrain under the fields and Home.
            provider.EnsureCoverage(new Tuple<double, double, double, double>(47.52, 47.49, 8.92, 8.49), true, 3000);
            return provider;
        });

        internal static IDtedProvider Terrain => terrain.Value;

        /// <summary>
        /// Cells go to dted/eLLL/nLL.dt1 under the map-services root, so the cell at 47° N, 8° E is
        /// written to dted/e008/n47.dt1.
        /// </summary>
        private static void Serve(int lat, int lon, Func<int, int, int> elevation)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Composition.MapServices.Root, "dted", $"e{lon:000}"));
            File.WriteAllBytes(Path.Combine(folder.FullName, $"n{lat:00}.dt1"), Cell(lat, lon, elevation));
        }

        /// <summary>
        /// A DTED level 1 cell with its south-west corner at the given degrees: the UHL, DSI and
        /// ACC records, then 1201 columns west to east, each of 1201 elevations (by column and row)
        /// south to north in signed magnitude, between the column header and its checksum.
        /// </summary>
        private static byte[] Cell(int lat, int lon, Func<int, int, int> elevation)
        {
            // A side has 1201 posts because 3-arc-second spacing gives 1200 intervals to a degree,
            // and both edge posts are included.
            const int posts = 1201;
            var cell = new MemoryStream();
            // The UHL carries the origin in whole degrees and both post counts, and the DSI and
            // ACC records are padded to 648 and 2700 characters.
            var headers = $"UHL1{lon:000}0000E{lat:000}0000N00300030NA  U  {"",12}{posts:0000}{posts:0000}0{"",24}" + "DSIU".PadRight(648) + "ACC".PadRight(2700);
            cell.Write(Encoding.ASCII.GetBytes(headers));
            for (var column = 0; column < posts; column++)
            {
                // Each column record is 8 leading bytes, two bytes per post and a 4-byte checksum,
                // which comes to 8 + 2402 + 4 = 2414 bytes.
                var record = new byte[8 + 2 * posts + 4];
                // 0xAA opens the record, and the column number is written big-endian into bytes 2
                // and 3 and again into bytes 4 and 5.
                record[0] = 0xAA;
                record[2] = record[4] = (byte)(column >> 8);
                record[3] = record[5] = (byte)column;
                for (var row = 0; row < posts; row++)
                {
                    var value = elevation(column, row);
                    // The high bit is the sign and the other 15 bits the absolute value, so -500
                    // is written as 0x81 0xF4 rather than in two's complement.
                    record[8 + 2 * row] = (byte)((Math.Abs(value) >> 8) | (value < 0 ? 0x80 : 0));
                    record[9 + 2 * row] = (byte)Math.Abs(value);
                }
                // The checksum is the plain sum of every earlier byte in the record, and it is
                // written big-endian because i = 0 puts the lowest byte last.
                var checksum = record.Take(record.Length - 4).Sum(b => b);
                for (var i = 0; i < 4; i++)
                {
                    record[record.Length - 1 - i] = (byte)(checksum >> (8 * i));
                }
                cell.Write(record);
            }
            return cell.ToArray();
        }

        /// <summary>
        /// A field 400 m east-west by 300 m north-south, read from JSON as FieldManager loads it.
        /// </summary>
        internal static GeometryDefinition Field(double south, double west)
        {
            // The corners run counter-clockwise from the south-west: 400 m east, then 300 m north
            // of that, then 300 m north of the start.
            var corner = new LatLon(south, west);
            var east = Earth.ProjectLocationAlongBearing(corner, 90, 400);
            var corners = new[] { corner, east, Earth.ProjectLocationAlongBearing(east, 0, 300), Earth.ProjectLocationAlongBearing(corner, 0, 300) };
            // Each call makes a new Guid, so the fields stay distinct in storage. Every field is
            // named North #2, which the JSON test expects as the plan's name.
            return AreaDefinition.FromJson("{ \"ID\": \"" + Guid.NewGuid() + "\", \"Name\": \"North #2\", \"Coordinates\": [" + string.Join(",", corners.Select(c => c.ToJson())) + "] }");
        }

        private static FlightPlan Plan(GeometryDefinition field)
        {
            return new MissionPlanner().GetMission(field, Home, Home, Terrain, "1.0", "farmer", 100, 70);
        }

        /// <summary>
        /// Runs the work as on a device whose numbers are written with a decimal comma.
        /// </summary>
        internal static T OnGermanDevice<T>(Func<T> work)
        {
            // The culture is restored in finally, so it returns to what it was even when work
            // throws.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                return work();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        private static bool Imaging(IWaypoint waypoint)
        {
            // A missing key means the waypoint does not image. A present value is cast to bool, so
            // it must be a boxed bool.
            return waypoint.Properties.TryGetValue(RouteSegment.IMAGING_ENABLED, out var value) && (bool)value;
        }

        private static List<LatLon> Rows(FlightPlan plan)
        {
            return plan.Waypoints.Where(Imaging).Select(w => w.Location.LatLon).ToList();
        }

        private static void AssertLaunchAndLanding(FlightPlan plan)
        {
            var types = plan.Waypoints.Select(w => w.Type).ToList();
            // Every plan must open with Takeoff, FFTransition, Line and close with Line,
            // HoverTransition, Land.
            Assert.Equal(new[] { "Takeoff", "FFTransition", "Line" }, types.Take(3));
            Assert.Equal(new[] { "Line", "HoverTransition", "Land" }, types.Skip(types.Count - 3));
        }

        [Fact]
        public void AFieldIsFlownInRowsAtTheImagingHeightBetweenLaunchAndLanding()
        {
            var field = Field(47.5, 8.5);

            var plan = Plan(field);

            AssertLaunchAndLanding(plan);
            var rows = plan.Waypoints.Where(Imaging).ToList();
            // The number of imaging waypoints is bounded between 6 and 8 rather than fixed.
            Assert.InRange(rows.Count, 6, 8);
            // The bounding box comes back as north, south, east, west, which is the order the
            // bounds of the InRange checks below read it in.
            var box = Polyline.GetBoundingBox(field.Coordinates, 2);
            foreach (var row in rows)
            {
                Assert.InRange(row.Location.Lat, box.Item2, box.Item1);
                Assert.InRange(row.Location.Lon, box.Item4, box.Item3);
                // Each imaging waypoint lies 100 m over the terrain beneath it, checked to three
                // decimals.
                Assert.Equal(Terrain.GetDted(row.Location.Lat, row.Location.Lon) + 100, row.Location.Alt, 3);
            }
            // The landing altitude is the ground elevation at Home.
            Assert.Equal(Terrain.GetDted(Home.Lat, Home.Lon), plan.Waypoints.Last().Location.Alt, 3);
            // No waypoint is below the terrain, allowing a millimetre for rounding.
            Assert.All(plan.Waypoints, w => Assert.True(w.Location.Alt >= Terrain.GetDted(w.Location.Lat, w.Location.Lon) - 0.001));

            // Landing 450 m east of the field leaves too little room to come down from the rows,
            // so the let-down takes a lap of the orbit.
            var landing = Earth.ProjectLocationAlongBearing(new LatLon(47.50135, 8.50265), 90, 650);
            // Planning runs on a task limited to 60 s, so the test fails rather than waits if
            // planning does not finish.
            var planning = Task.Run(() => new MissionPlanner().GetMission(field, Home, landing, Terrain, "1.0", "farmer", 100, 70));
            Assert.True(planning.Wait(TimeSpan.FromSeconds(60)));
            AssertLaunchAndLanding(planning.Result);
            // The extra lap shows on some waypoint as ARC_NUM_REVS equal to 1. 1.Equals(laps)
            // matches only a boxed int of 1.
            Assert.Contains(planning.Result.Waypoints, w => w.Properties.TryGetValue(RouteSegment.ARC_NUM_REVS, out var laps) && 1.Equals(laps));
        }

        [Fact]
        public void SeveralFieldsAreStitchedIntoOnePlanWithEachFieldFlownOnce()
        {
            var first = Field(47.5, 8.5);
            var second = Field(47.5, 8.52);
            // A path read from JSON gets no route.
            var path = PathDefinition.FromJson("{ \"Name\": \"Track\", \"Coordinates\": [" + first.Coordinates[0].ToJson() + "," + second.Coordinates[0].ToJson() + "] }");

            // This overload takes a list of geometries and constraints that place the camera 100 m
            // over the ground.
            var plan = new MissionPlanner().GetMission(new List<GeometryDefinition> { first, path, second }, Home, Home, new ZoneRouteConstraints { CameraAgl = 100 }, Terrain);

            AssertLaunchAndLanding(plan);
            // A single Takeoff shows the list is flown as one flight.
            Assert.Single(plan.Waypoints, w => w.Type == "Takeoff");
            // The stitched rows equal the first field's rows and then the second's, each planned
            // alone, so the path adds no imaging rows.
            Assert.Equal(Rows(Plan(first)).Concat(Rows(Plan(second))), Rows(plan));
        }

        [Fact]
        public void AResumedPlanFliesTheRowsLeftAfterTheLastWaypoint()
        {
            var field = Field(47.5, 8.5);
            var plan = Plan(field);
            // The JSON round trip gives concrete Waypoint objects, and the fourth imaging waypoint
            // (index 3) is taken as the last one flown.
            var flown = FlightPlan.FromJson(plan.ToJson()).Waypoints.Cast<Waypoint>().ToList();
            var last = flown.Where(Imaging).ElementAt(3);

            var resumed = new MissionPlanner().ResumeCollect(flown, last, Home, field, Home, Terrain, "1.0", "farmer", 100, 70);

            AssertLaunchAndLanding(resumed);
            // Skip(3) keeps the row at index 3, so the resumed plan starts again at the last flown
            // row.
            Assert.Equal(Rows(plan).Skip(3), Rows(resumed));
        }

        [Fact]
        public void AFieldSplitIntoPartitionsFliesEveryRowOnceAcrossThePlans()
        {
            var field = Field(47.5, 8.5);

            // The last argument asks for two partitions.
            var plans = new MissionPlanner().GetMissions(field, Home, Home, new ZoneRouteConstraints { CameraAgl = 100 }, Terrain, 2);

            Assert.Equal(2, plans.Count);
            Assert.All(plans, AssertLaunchAndLanding);
            Assert.All(plans, p => Assert.NotEmpty(Rows(p)));
            // The partitions' rows, joined in order, equal the whole field's rows, so no row is
            // lost or flown twice.
            Assert.Equal(Rows(Plan(field)), plans.SelectMany(Rows));
        }

        [Fact]
        public void AFlightPlanIsWrittenAsJsonAndReadBack()
        {
            var plan = Plan(Field(47.5, 8.5));

            var back = FlightPlan.FromJson(plan.ToJson());

            Assert.Equal("1.1.0.0", back.Schema);
            Assert.Equal(plan.ID, back.ID);
            Assert.Equal(plan.FieldID, back.FieldID);
            Assert.Equal("North #2", back.Name);
            Assert.Equal(plan.Waypoints.Select(w => (w.ID, w.Type, w.Location.Lat, w.Location.Lon, w.Location.Alt)),
                back.Waypoints.Select(w => (w.ID, w.Type, w.Location.Lat, w.Location.Lon, w.Location.Alt)));
            Assert.Equal(Rows(plan), Rows(back));
            // The arc midpoint is kept as JSON among the waypoint's properties, and its
            // coordinates must come back exactly.
            var mid = Location.FromJson(plan.Waypoints.First(w => w.Type == "Arc").Properties[RouteSegment.MIDPOINT].ToString());
            var midBack = Location.FromJson(back.Waypoints.First(w => w.Type == "Arc").Properties[RouteSegment.MIDPOINT].ToString());
            Assert.Equal((mid.Lat, mid.Lon, mid.Alt), (midBack.Lat, midBack.Lon, midBack.Alt));

            // A device that writes a decimal comma writes the same JSON.
            Assert.Equal(plan.ToJson(), OnGermanDevice(plan.ToJson));
        }

        [Fact]
        public void TheCheckerRejectsARouteIntoTerrainAndAWrongSegmentOrder()
        {
            // Home lies west of the ridge and the field east of it.
            var intoRidge = Assert.ThrowsAny<Exception>(() => Plan(Field(47.5, 8.905)));
            // MissionError is matched by name, and its type and latLons fields are read by
            // reflection. The collisions must lie between 8.898 and 8.902° E, around the ridge
            // posts at 8.8992 to 8.9008° E.
            Assert.Equal("MissionError", intoRidge.GetType().Name);
            Assert.Equal(MissionErrorType.collisionError, intoRidge.GetType().GetField("type").GetValue(intoRidge));
            var collisions = (List<LatLon>)intoRidge.GetType().GetField("latLons").GetValue(intoRidge);
            Assert.NotEmpty(collisions);
            Assert.All(collisions, c => Assert.InRange(c.Lon, 8.898, 8.902));

            // A plan read back without its landing.
            var waypoints = FlightPlan.FromJson(Plan(Field(47.5, 8.5)).ToJson()).Waypoints.Cast<Waypoint>().ToList();
            // Dropping the last waypoint, the Land, leaves segments without a closing landing
            // segment, which SanityCheck rejects as a segment-order error.
            var noLanding = MissionStitcher.WaypointsToSegments(waypoints.Take(waypoints.Count - 1).ToList());
            var order = Assert.ThrowsAny<Exception>(() => MissionChecker.SanityCheck(noLanding, Terrain, new ZoneRouteConstraints()));
            Assert.Equal(MissionErrorType.segmentOrderError, order.GetType().GetField("type").GetValue(order));
            Assert.Contains("is not of segment type Landing", order.Message);
        }

        [Fact]
        public void AnArcTurnsTheWayItsPointsGoWithTangentHeadingsAndItsLength()
        {
            // Quarter circles of the 65 m turning radius between north and east of a point.
            var centre = new LatLon(47.5, 8.5);
            // This gives a point on the 65 m circle at the given bearing from the centre.
            Func<double, LatLon> at = radial => Earth.ProjectLocationAlongBearing(centre, radial, 65);

            // The arguments are start, middle and end, so 0°, 45°, 90° runs clockwise from north
            // to east and the reverse runs counter-clockwise.
            var clockwise = new ArcSegment(at(0), at(45), at(90));
            var counterClockwise = new ArcSegment(at(90), at(45), at(0));

            Assert.Equal(Rotation.Clockwise, clockwise.GetRotationDirection());
            // Headings are tangents. Clockwise, the arc heads east (90) at north and south (180)
            // at east. Counter-clockwise, it heads north (0) at east and west (270) at north.
            Assert.Equal((90.0, 180.0), (Math.Round(clockwise.start.Bearing, 1), Math.Round(clockwise.end.Bearing, 1)));
            Assert.Equal(Rotation.CounterClockwise, counterClockwise.GetRotationDirection());
            Assert.Equal((0.0, 270.0), (Math.Round(counterClockwise.start.Bearing, 1), Math.Round(counterClockwise.end.Bearing, 1)));
            // A quarter of the circumference is 65π/2 ≈ 102.1 m, checked to one decimal.
            Assert.Equal(65 * Math.PI / 2, clockwise.GetLength(), 1);
            Assert.Equal(65 * Math.PI / 2, counterClockwise.GetLength(), 1);
        }

        [Fact]
        public void DtedCoverageIsFetchedForABoxAndGivesTheGroundElevation()
        {
            // 2 m a post east, less 1 m a post north, 500 m below sea level at the south-west corner.
            Serve(46, 8, (column, row) => 2 * column - row - 500);
            var provider = Composition.Container.GetInstance<IDtedProvider>();
            var box = new Tuple<double, double, double, double>(46.52, 46.5, 8.53, 8.5);
            // Every update records its box and status, and the handler is removed in finally.
            var updates = new List<(Tuple<double, double, double, double> Box, EnsureDtedCoverageStatus Status)>();
            OnEnsureDtedCoverageUpdate onUpdate = (sender, northSouthEastWest, status) => updates.Add((northSouthEastWest, status));
            provider.ensureDtedCoverageUpdate += onUpdate;
            try
            {
                // The first call does not fetch and reports Empty, so the box stays uncovered.
                // Fetching reports Downloaded, a repeat reports Ready, and a box with no served
                // cell reports Failed.
                provider.EnsureCoverage(box, false, 3000);
                Assert.False(provider.CheckExistingCoverage(box, 3000));
                provider.EnsureCoverage(box, true, 3000);
                Assert.True(provider.CheckExistingCoverage(box, 3000));
                provider.EnsureCoverage(box, true, 3000);
                provider.EnsureCoverage(new Tuple<double, double, double, double>(10.52, 10.5, 20.53, 20.5), true, 3000);
            }
            finally
            {
                provider.ensureDtedCoverageUpdate -= onUpdate;
            }

            Assert.Equal(new[] { EnsureDtedCoverageStatus.Empty, EnsureDtedCoverageStatus.Downloaded, EnsureDtedCoverageStatus.Ready, EnsureDtedCoverageStatus.Failed },
                updates.Select(u => u.Status));
            // The update passes back the same box object that was handed in.
            Assert.Same(box, updates[1].Box);
            // Between posts the elevation is interpolated: column 900.25, row 300.5.
            Assert.Equal(1000, provider.GetDted(46 + 300.5 / 1200, 8 + 900.25 / 1200), 6);
            // Both points lie on the plane 2·column − row − 500, so interpolation is exact: 1800.5
            // − 300.5 − 500 = 1000. At the post with column 200 and row 1000, 400 − 1000 − 500 =
            // −1100, which also tests the sign bit.
            Assert.Equal(-1100, provider.GetDted(46 + 1000.0 / 1200, 8 + 200.0 / 1200), 6);
        }
    }
}
