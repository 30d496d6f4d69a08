/*
 * Builds flight-plan geometry in metres around a fixed origin and checks three things: the keep-in
 * zone generated from waypoints, how polygon and cylinder zones judge a position and altitude, and
 * that a plan with zones survives a JSON round trip. Each test turns north/east offsets into
 * LatLon through At, so the expected inside/outside results can be worked out in metres. The tests
 * share no state; each builds its own zones and waypoints.
 */
using com.ixberel.pgcs.FlightPlanManager;
using com.ixberel.pgcs.Quantix;
using com.ixberel.portable.geo;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Quantix.Tests
{
    public class FlightPlanZoneTests
    {
        /// <summary>
        /// Gives FlightPlanBase a concrete schema and two ways to build it, from parts or from
        /// JSON, so the round trip can compare a plan with its parsed copy.
        /// </summary>
        private class Plan : FlightPlanBase
        {
            public Plan(IList<LatLon> polygon, double acres, IReadOnlyList<IWaypoint> waypoints, IList<IZone> keepOutZones)
                : base("North field", "1.2", "farmer", 0.7, 120, polygon, acres, waypoints, null, keepOutZones) { }

            /// <summary>
            /// Reads every field back from the JSON text that ToJson wrote.
            /// </summary>
            public Plan(string json) : base(json) { }

            public override string Schema => "test";
        }

        private static readonly LatLon Origin = new LatLon(40, -100);

        /// <summary>
        /// Turns an offset in metres north and east of Origin into a LatLon, so At(0, 400) lies 400
        /// m east of the origin.
        /// </summary>
        private static LatLon At(double north, double east)
        {
            return Earth.LatLonFromNorthingEasting(Origin, new System.Tuple<double, double>(north, east));
        }

        // Corners of a 400 m square plus a point inside it, at 100 m above 200 m of terrain.
        private static List<IWaypoint> Waypoints()
        {
            // The altitude is 100 + 200 = 300, the value that the JSON round-trip test reads back
            // from the third waypoint.
            return new[] { At(0, 0), At(0, 400), At(200, 200), At(400, 400), At(400, 0) }
                .Select(p => (IWaypoint)new Waypoint(new Location(p, 100, 200))).ToList();
        }

        [Fact]
        public void KeepInZoneIsTheHullOfTheWaypointsPaddedOutward()
        {
            // The point at (200, 200) lies inside the square, so the hull keeps only the four
            // corners.
            var hull = KeepInZoneGenerator.ConvexHull(Waypoints());
            Assert.Equal(4, hull.Count);
            // Counter-clockwise seen from above: positive shoelace area with x east, y north.
            Assert.True(hull.Select((p, i) => p.Lon * hull[(i + 1) % 4].Lat - hull[(i + 1) % 4].Lon * p.Lat).Sum() > 0);

            // The altitude band is unbounded, so only the horizontal position decides these checks
            // against the hull padded by 150 m.
            var zone = new PolygonZone { IsKeepIn = true, AltMin = int.MinValue, AltMax = int.MaxValue, Polygon = KeepInZoneGenerator.Generate(Waypoints(), 150).ToList() };
            // (200, -140) lies 140 m west of the west edge, within the padding; (-100, -100) lies
            // about 141 m from the corner at the origin, also within 150 m.
            Assert.True(zone.SatisfiesConstraint(At(200, -140)));
            Assert.True(zone.SatisfiesConstraint(At(-100, -100)));
            // 160 m west of the west edge, and 160 m north of the north edge at 400, both fall
            // beyond the 150 m padding.
            Assert.False(zone.SatisfiesConstraint(At(200, -160)));
            Assert.False(zone.SatisfiesConstraint(At(560, 200)));
        }

        [Fact]
        public void ZonesCheckPositionAltitudeAndKeepInOrKeepOut()
        {
            // A 100 m square with a band from 50 to 150; a keep-in zone passes only a point inside
            // both the square and the band.
            var square = new List<LatLon> { At(0, 0), At(0, 100), At(100, 100), At(100, 0) };
            var keepIn = new PolygonZone { IsKeepIn = true, Polygon = square, AltMin = 50, AltMax = 150 };
            Assert.True(keepIn.SatisfiesConstraint(new Location(At(50, 50), 100)));
            Assert.False(keepIn.SatisfiesConstraint(new Location(At(50, 150), 100)));
            Assert.False(keepIn.SatisfiesConstraint(new Location(At(50, 50), 200)));
            Assert.False(keepIn.SatisfiesConstraint(At(50, 50)));
            var keepOut = new PolygonZone { IsKeepIn = false, Polygon = square, AltMin = 50, AltMax = 150 };
            // The lat/lon/alt overload gives the same answer as a Location: inside a keep-out
            // square at 100 fails, outside it passes.
            Assert.False(keepOut.SatisfiesConstraint(At(50, 50).Lat, At(50, 50).Lon, 100));
            Assert.True(keepOut.SatisfiesConstraint(At(50, 150).Lat, At(50, 150).Lon, 100));

            var cylinder = new CylinderZone { IsKeepIn = false, Center = Origin, Radius = 100, AltMin = 0, AltMax = 120 };
            // With a 100 m radius, a point 90 m from the centre is inside and a point 110 m away
            // is outside. At 130, above AltMax 120, the keep-out zone no longer rejects a point 90
            // m from the centre.
            Assert.False(cylinder.SatisfiesConstraint(new Location(At(0, 90), 60)));
            Assert.True(cylinder.SatisfiesConstraint(new Location(At(0, 110), 60)));
            Assert.True(cylinder.SatisfiesConstraint(new Location(At(0, 90), 130)));
            // Turning the same cylinder into keep-in reverses the answer: a point 90 m north
            // passes and a point 110 m west fails.
            cylinder.IsKeepIn = true;
            Assert.True(cylinder.SatisfiesConstraint(At(90, 0)));
            Assert.False(cylinder.SatisfiesConstraint(At(0, -110)));
        }

        [Fact]
        public void FlightPlanWithZonesRoundTripsThroughJson()
        {
            var keepOut = new PolygonZone { IsKeepIn = false, Polygon = new List<LatLon> { At(10, 10), At(10, 50), At(50, 50) }, AltMin = 0, AltMax = 500 };
            var tower = new CylinderZone { Center = At(300, 300), Radius = 30, AltMax = 400 };
            var plan = new Plan(new List<LatLon> { At(0, 0), At(0, 400), At(400, 400) }, 39.6, Waypoints(), new List<IZone> { keepOut, tower });

            var json = plan.ToJson();
            Assert.Contains("\"Acres\": 40", json);

            var copy = new Plan(json);
            Assert.Equal("North field", copy.Name);
            Assert.Equal(120, copy.ImagingAGL);
            Assert.Equal(3, copy.Polygon.Count);
            Assert.Equal(5, copy.Waypoints.Count);
            Assert.Equal(300, copy.Waypoints[2].Location.Alt);
            // Each zone is read back as its own kind.
            Assert.Equal(2, copy.KeepOutZones.Count());
            var zone = Assert.IsType<PolygonZone>(copy.KeepOutZones.First());
            Assert.Equal(keepOut.Polygon, zone.Polygon);
            // (30, 40) lies inside the triangle (10,10), (10,50), (50,50), so the keep-out zone
            // read back still rejects it.
            Assert.False(zone.SatisfiesConstraint(At(30, 40)));
            Assert.Equal(tower.ToJson(), Assert.IsType<CylinderZone>(copy.KeepOutZones.Last()).ToJson());
            // The keep-in zone is compared through its JSON, so any change in vertex order or
            // padding after the reload would show here.
            Assert.Equal(plan.KeepInZone.ToJson(), copy.KeepInZone.ToJson());
            // The flight zone comes back as a four-point polygon whose AltMax is 300, the same
            // number as the waypoints' altitude.
            var flightZone = Assert.IsType<PolygonZone>(copy.FlightZone);
            Assert.Equal(300, flightZone.AltMax);
            Assert.Equal(4, flightZone.Polygon.Count);
        }
    }
}
