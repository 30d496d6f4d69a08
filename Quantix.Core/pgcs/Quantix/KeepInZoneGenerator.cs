/*
 * Builds convex hulls and padded hulls of flight paths. Points are shifted into meters relative to
 * the first point, MIConvexHull computes the 2D hull there, and hull vertices are converted back
 * to lat/lon. Generate pushes each hull edge's endpoints padMeters along several bearings and
 * takes the hull of all those points, giving the keep-in polygon FlightPlanBase uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.ixberel.portable.geo;
using MIConvexHull;

namespace com.ixberel.pgcs.Quantix
{
    /// <summary>
    /// Hull input in meters: Vertices are offsets from the first point, and the origin meters and
    /// origin latitude are kept to turn hull points back into lat/lon.
    /// </summary>
    internal class PolylineMeters
    {
        public PolylineMeters(DefaultVertex[] vertices, double originLatMeters, double originLonMeters, double originLat)
        {
            Vertices = vertices;
            OriginLatMeters = originLatMeters;
            OriginLonMeters = originLonMeters;
            OriginLat = originLat;
        }

        public DefaultVertex[] Vertices { get; }
        public double OriginLatMeters { get; }
        public double OriginLonMeters { get; }
        public double OriginLat { get; }
    }


    public class KeepInZoneGenerator
    {
        public static IReadOnlyList<LatLon> ConvexHull(IReadOnlyList<IWaypoint> polyline)
        {
            // Fewer than three points cannot form a 2D hull, so the points come back unchanged as
            // lat/lon, without altitude.
            if (polyline.Count < 3)
            {
                var vertices = new List<LatLon>();
                foreach (var waypoint in polyline)
                {
                    vertices.Add(new LatLon(waypoint.Location.Lat, waypoint.Location.Lon));
                }
                return vertices;
            }
            var statePolylineMeters = GetPolylineMeters(polyline);
            return ConvexHull(statePolylineMeters);
        }

        public static IReadOnlyList<LatLon> ConvexHull(IReadOnlyList<LatLon> polyline)
        {
            if (polyline.Count < 3)
            {
                return polyline;
            }
            var statePolylineMeters = GetPolylineMeters(polyline);
            return ConvexHull(statePolylineMeters);
        }

        private static IReadOnlyList<LatLon> ConvexHull(PolylineMeters polylineMeters)
        {
            // Position[0] is longitude meters and Position[1] latitude meters, as
            // GetPolylineMeters built them; adding the origin back undoes the shift.
            return MIConvexHull.ConvexHull.Create(polylineMeters.Vertices)
                .Points
                .Select(point =>
                new LatLon(Latitude.FromMeters(point.Position[1] + polylineMeters.OriginLatMeters, polylineMeters.OriginLat),
                           Longitude.FromMeters(point.Position[0] + polylineMeters.OriginLonMeters)))
                .ToList();
        }

        public static IReadOnlyList<LatLon> Generate(IReadOnlyList<IWaypoint> polyLine, int padMeters = 150)
        {
            var pad1 = ConvexHull(polyLine);

            // A pad of 0 returns the bare hull of the waypoints.
            if (padMeters == 0)
            {
                return pad1;
            }

            var count = pad1.Count;

            var listLatLons = new List<LatLon>();

            // Consecutive hull points, the last wrapping to the first, are treated as edges. For
            // an edge pt1 to pt2 at bearing B, pt1 and pt2 are moved padMeters at B+90, and pt2 is
            // also moved at B and at B+45. Two waypoints give the edge both ways and eight points;
            // an empty hull gives an empty result.
            for (int i = 0; i < count; i++)
            {
                var pt1 = pad1[i];
                var pt2 = pad1[(i + 1) % count];
                var bearingDeg = Earth.BearingDegBetween(pt1, pt2) ;
                double bearingPlus90 = Polyline.NormalizeBearing(bearingDeg + 90);
                listLatLons.Add(Earth.ProjectLocationAlongBearing(pt1, bearingPlus90, padMeters));
				listLatLons.Add(Earth.ProjectLocationAlongBearing(pt2, bearingPlus90, padMeters));
				listLatLons.Add(Earth.ProjectLocationAlongBearing(pt2, bearingDeg, padMeters));
				listLatLons.Add(Earth.ProjectLocationAlongBearing(pt2, bearingDeg+45, padMeters));
            }
            return ConvexHull(listLatLons);
        }

        private static PolylineMeters GetPolylineMeters(IReadOnlyList<LatLon> polyLine, int latPad = 0, int lonPad = 0)
        {
            var count = polyLine.Count;
            var vertices = new DefaultVertex[count];
            // The first point is the origin, so at least one point is required; both callers pass
            // three or more.
            var baseLatLon = polyLine[0];
            double origin_lat_meters = Latitude.ToMeters(baseLatLon.Lat);
            double origin_lon_meters = Longitude.ToMeters(baseLatLon.Lon);
            double xform = baseLatLon.Lat;

            for (var index = 0; index < count; index++)
            {
                var latLon = polyLine[index];
                var latMeters = Latitude.ToMeters(latLon.Lat) + latPad - origin_lat_meters;
                var lonMeters = Longitude.ToMeters(latLon.Lon) + lonPad - origin_lon_meters;
                vertices[index] = new DefaultVertex() { Position = new double[] { lonMeters, latMeters } };
            }
            return new PolylineMeters(vertices, origin_lat_meters, origin_lon_meters, xform);
        }

        private static PolylineMeters GetPolylineMeters(IReadOnlyList<IWaypoint> polyLine, int latPad = 0, int lonPad = 0)
        {
            // Altitude is dropped; only Lat and Lon feed the hull.
            return GetPolylineMeters(polyLine.Select(point => new LatLon(point.Location.Lat, point.Location.Lon)).ToList(), latPad, lonPad);
        }
    }
}
