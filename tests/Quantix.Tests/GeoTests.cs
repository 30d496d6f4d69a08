/*
 * Checks the geodesy helpers: projecting, measuring and taking bearings on the spherical Earth,
 * the flat-earth distance, bounding boxes of a point list with and without padding, and JSON round
 * trips of Waypoint and Location. Each test builds its own values and shares nothing with the
 * others.
 */
using com.ixberel.portable.geo;
using System.Collections.Generic;
using Xunit;

namespace Quantix.Tests
{
    public class GeoTests
    {
        [Fact]
        public void EarthProjectsMeasuresAndTakesBearings()
        {
            var start = new LatLon(40.0, -100.0);
            // Projecting 1000 m due east and then measuring back must give 1000 m to three
            // decimals and a bearing of 90 degrees.
            var east = Earth.ProjectLocationAlongBearing(start, 90, 1000);
            Assert.Equal(1000, Earth.DistanceBetween(start, east), 3);
            Assert.Equal(90, Earth.BearingDegBetween(start, east), 1);

            var north = Earth.ProjectLocationAlongBearing(start, 0, 5000);
            // 5000 m due north adds 5000 / (R·π/180) degrees of latitude, since R·π/180 metres is
            // the arc of one degree; longitude stays -100.
            Assert.Equal(40.0 + 5000 / (Earth.EARTH_RADIUS_METERS * System.Math.PI / 180), north.Lat, 9);
            Assert.Equal(-100.0, north.Lon, 9);
            // Bearings come back wrapped into 0..360.
            Assert.Equal(270, Earth.BearingDegBetween(east, start), 1);

            // On the flat earth a degree of latitude near 40.5 degrees is about 111.04 km.
            Assert.InRange(FlatEarth.DistanceBetween(start, new LatLon(41.0, -100.0)), 111000, 111100);
        }

        [Fact]
        public void PolylineBoundingBoxIsNorthSouthEastWestAndInflates()
        {
            var points = new List<LatLon> { new LatLon(10, 20), new LatLon(11, 19), new LatLon(10.5, 21) };
            // The tuple is ordered north, south, east, west: 11, 10, 21, 19 for these three
            // points.
            var box = Polyline.GetBoundingBox(points);
            Assert.Equal(11, box.Item1);
            Assert.Equal(10, box.Item2);
            Assert.Equal(21, box.Item3);
            Assert.Equal(19, box.Item4);

            var padded = Polyline.GetBoundingBox(points, 1000);
            // Padding by 1000 m moves the north edge by exactly Latitude.FromMeters(1000, 11)
            // degrees, the conversion taken at the box's north latitude.
            Assert.InRange(Latitude.FromMeters(1000, 11) - (padded.Item1 - 11), -1e-9, 1e-9);
            Assert.True(padded.Item4 < 19 && padded.Item3 > 21);
        }

        [Fact]
        public void WaypointJsonRoundTripKeepsLocationAndPropertyTypes()
        {
            var waypoint = new Waypoint(new Location(45.5, -93.25, 120, 300), "Line", "wp7") { Contingency = "land" };
            waypoint.Properties["speed"] = 17.5;
            waypoint.Properties["count"] = 3;
            waypoint.Properties["armed"] = true;
            waypoint.Properties["label"] = "north";
            waypoint.Properties["Path"] = "[1, 2]";

            var copy = new Waypoint(waypoint.ToJson());

            Assert.Equal("wp7", copy.ID);
            Assert.Equal("Line", copy.Type);
            Assert.Equal("land", copy.Contingency);
            Assert.Equal(45.5, copy.Location.Lat);
            Assert.Equal(-93.25, copy.Location.Lon);
            Assert.Equal(420, copy.Location.Alt);
            Assert.Equal(17.5, copy.Properties["speed"]);
            // An int property comes back as a long, 3L, and a double stays a double.
            Assert.Equal(3L, copy.Properties["count"]);
            Assert.Equal(true, copy.Properties["armed"]);
            Assert.Equal("north", copy.Properties["label"]);
            // The arc path is written only on request.
            Assert.False(copy.Properties.ContainsKey("Path"));
            // ToJsonWithArcPath writes the Path string as a raw JSON array, not as a quoted
            // string.
            Assert.Contains("\"Path\": [1, 2]", waypoint.ToJsonWithArcPath());
        }

        [Fact]
        public void LocationJsonRoundTripKeepsAltitudes()
        {
            // Alt is the sum 80 + 25 = 105, and the two parts survive the round trip on their own.
            var location = new Location(-33.9, 151.2, 80, 25);
            var copy = Location.FromJson(location.ToJson());
            Assert.Equal(-33.9, copy.Lat);
            Assert.Equal(151.2, copy.Lon);
            Assert.Equal(80, copy.Agl);
            Assert.Equal(25, copy.Dted);
            Assert.Equal(105, copy.Alt);
        }
    }
}
