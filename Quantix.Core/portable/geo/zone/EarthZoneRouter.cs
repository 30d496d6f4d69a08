/*
 * Builds a back-and-forth scan pattern over a lat/lon polygon. GetRoute sweeps a straight line, as
 * long as the bounding-box diagonal, sideways across the area in steps of GetRowSpacing. The
 * polygon is converted once into a flat meter grid by GetClipperPolygon, and each row's crossings
 * with it are turned back into lat/lon by PrepareWayoints. Each crossing row adds its first and
 * last crossing, so the result is a flat list of entry/exit pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.ixberel.portable.ClipperLib;
using com.ixberel.portable.geo;
using com.ixberel.portable.geometry;

namespace com.ixberel.portable.geo.zone
{
	/// <summary>
	/// Calculates the a zone route. Notice that all the calculations are given in terms of a flat earth coordinate system, in meters.
	/// </summary>
	public class EarthZoneRouter
	{
		public static IReadOnlyList<IWaypoint> GetRoute(LatLon takeoff, IEnumerable<LatLon> polygon, IZoneRouteConstraints zoneRouteConstraints, double attackAngle = 90)
		{
			var waypoints = new List<IWaypoint>();
			var bearing = Polyline.NormalizeBearing(attackAngle);
			var normalBearing = Polyline.NormalizeBearing(bearing + 180);

			var bbox = Polyline.GetBoundingBox(polygon, 10);
			var llWest = new LatLon(bbox.Item1, bbox.Item3);
			var llEast = new LatLon(bbox.Item2, bbox.Item4);

			var bBearing = Earth.BearingDegBetween(llWest, llEast);
			var bDistance = Earth.DistanceBetween(llWest, llEast);

			var halfDistance = bDistance / 2;

			var midPoint = Earth.ProjectLocationAlongBearing(llWest, bBearing, halfDistance);

			var rowSpacing = GetRowSpacing(zoneRouteConstraints);

			var clipperPolygon = GetClipperPolygon(polygon);
			var normRotBearing = Polyline.NormalizeBearing(bearing + 90);
			var normRotNormBearing = Polyline.NormalizeBearing(normRotBearing + 180);

			// The sweep starts half a diagonal to the left of the box centre (bearing + 270) and
			// moves right (bearing + 90); p1 and p2 sit half a diagonal ahead and behind, so each
			// row line spans the whole diagonal.
			var headNode = Earth.ProjectLocationAlongBearing(midPoint, normRotNormBearing, halfDistance);
			var p1 = Earth.ProjectLocationAlongBearing(headNode, bearing, halfDistance);
			var p2 = Earth.ProjectLocationAlongBearing(headNode, normalBearing, halfDistance);
			var clipFound = false;
			var attackBearing = bearing;
			var nRows = (int)(bDistance / rowSpacing + 2);

			var i = 0;
			for (; !clipFound && i < nRows; i++)
			{
				var workPoints = LineSegment.IntersectsPolygon(p1, p2, clipperPolygon);

				if (workPoints.Count > 1)
				{
					var workWpts = PrepareWayoints(workPoints, attackBearing, headNode.Lat);

					var rLine = new List<IWaypoint>();
					rLine.Add(workWpts.First());
					rLine.Add(workWpts.Last());
					waypoints.AddRange(rLine);
					clipFound = true;

					// Reversing direction for the next row is what makes rows alternate.
					attackBearing = Math.Abs(attackBearing - bearing) < .01 ? normalBearing : bearing;
				}
				else
				{
					headNode = Earth.ProjectLocationAlongBearing(headNode, normRotBearing, rowSpacing);
					p1 = Earth.ProjectLocationAlongBearing(p1, normRotBearing, rowSpacing);
					p2 = Earth.ProjectLocationAlongBearing(p2, normRotBearing, rowSpacing);
				}
			}

			// Second phase: keep stepping while rows cross the polygon; the first row with fewer
			// than two crossings ends the sweep, so rows beyond a gap are never visited.
			while (clipFound && i < nRows)
			{
				headNode = Earth.ProjectLocationAlongBearing(headNode, normRotBearing, rowSpacing);
				p1 = Earth.ProjectLocationAlongBearing(p1, normRotBearing, rowSpacing);
				p2 = Earth.ProjectLocationAlongBearing(p2, normRotBearing, rowSpacing);

				var workPoints = LineSegment.IntersectsPolygon(p1, p2, clipperPolygon);


				if (workPoints.Count > 1)
				{
					var workWpts = PrepareWayoints(workPoints, attackBearing, headNode.Lat);

					var rLine = new List<IWaypoint>();
					rLine.Add(workWpts.First());
					rLine.Add(workWpts.Last());
					waypoints.AddRange(rLine);

					attackBearing = Math.Abs(attackBearing - bearing) < .01 ? normalBearing : bearing;
				}
				else
				{
					clipFound = false;
				}

				i++;
			}

			return waypoints;
		}

		/// <summary>
		/// Camera ground footprint width reduced by the overlap percent: 100 m AGL, 90° field of
		/// view and 30 % overlap give 100 · tan(45°) · 2 · 70 / 100 = 140 m.
		/// </summary>
		public static double GetRowSpacing(IZoneRouteConstraints zoneRouteConstraints)
		{
			return zoneRouteConstraints.CameraAgl * Math.Tan(zoneRouteConstraints.CameraFieldOfView.ToRadians() / 2) * 2 * (100 - zoneRouteConstraints.CameraDesiredSegmentOverlap) / 100;
		}

		/// <summary>
		/// Sorts crossings in the direction of travel so First() is where a row is entered and
		/// Last() where it is left: [315,45) by ascending Y, [45,135) ascending X, [135,225)
		/// descending Y, [225,315) descending X; other bearings yield an empty list.
		/// </summary>
		private static IEnumerable<IWaypoint> PrepareWayoints(IReadOnlyList<Point> workPoints, double bearing, double hintLatitude)
		{
			var earthList = new List<IWaypoint>();

			IReadOnlyList<Point> pts = null;

			if (bearing >= (360 - 45) || bearing < 45)
				pts = workPoints.OrderBy(mm => mm.Y).ToList();
			else if (bearing >= 45 && bearing < 45 + 90)
				pts = workPoints.OrderBy(mm => mm.X).ToList();
			else if (bearing >= 45 + 90 && bearing < 225)
				pts = workPoints.OrderByDescending(mm => mm.Y).ToList();
			else if (bearing >= 225 && bearing < 225 + 90)
				pts = workPoints.OrderByDescending(mm => mm.X).ToList();

			if (pts != null)
			{
				earthList.AddRange(pts.Select(point => new Waypoint(new LatLon(Latitude.FromMeters(point.Y, hintLatitude), Longitude.FromMeters(point.X)), "", "")).Cast<IWaypoint>());
				foreach (var waypoint in earthList)
					waypoint.Bearing = bearing;
			}
			return earthList;
		}

		private static IReadOnlyList<IntPoint> GetClipperPolygon(IEnumerable<LatLon> earthList)
		{
			return earthList.Select(ll => new IntPoint(Longitude.ToMeters(ll.Lon), Latitude.ToMeters(ll.Lat))).ToList();
		}
	}
}
