/*
 * Turns a scan pattern into a flyable route. ConnectRoute asks the generator for a launch path to
 * the first scan point, pairs each row's exit with the next row's entry and puts a turnaround
 * between them, then adds the last scan point and a landing path. Turnarounds use circular arcs of
 * the vehicle's minimum turning radius: two arcs joined by a straight leg when rows are far apart,
 * or a reverse curve swinging past the row ends when they are close. Generator hooks fire as
 * exits, turn segments and entries are added, and once with the finished route.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.ixberel.portable.geo.zone
{
	/// <summary>
	///     Takes in a scan path and connects a takeoff and a land location to the ends of the scan path, creating a full
	///     route
	/// </summary>
	public class ZoneRouteStitcher
	{
		public static IReadOnlyList<IWaypoint> ConnectRoute(LatLon launch, IReadOnlyList<IWaypoint> scan, LatLon land,
			IZoneRouteConstraints zoneRouteConstraints, IFlightPlanGenerator generator)
		{
			var minRadius = zoneRouteConstraints.VehicleMinTurningRadius;
			var route = new List<IWaypoint>();
			// scan.First() throws on an empty scan; the first scan point itself is not added to
			// the route by this method.
			route.AddRange(generator.GetLaunchPath(launch, scan.First(), minRadius));
			route.AddRange(ConnectExitEntryPairs(GetExitEntryPairs(scan), generator, zoneRouteConstraints));
			generator.OnRoutePlanExitGroundTrack(scan.Last());
			route.Add(scan.Last());
			route.AddRange(generator.GetLandPath(scan.Last(), land, minRadius));
			generator.OnRoutePlanComplete(route);

			return route;
		}

		/// <summary>
		/// Per pair the order is exit waypoint, exit hook, turnaround, entry hook, entry waypoint,
		/// so hooks run in the order waypoints are added.
		/// </summary>
		private static IReadOnlyList<IWaypoint> ConnectExitEntryPairs(IEnumerable<ExitEntryPair> pairs,
			IFlightPlanGenerator generator, IZoneRouteConstraints zoneRouteConstraints)
		{
			var lineSeg = new List<IWaypoint>();
			foreach (var pair in pairs)
			{
				lineSeg.Add(pair.Exit);
				generator.OnRoutePlanExitGroundTrack(pair.Exit);
				var turnaroundWpts = GetTurnaround(pair, generator, zoneRouteConstraints);
				lineSeg.AddRange(turnaroundWpts);
				generator.OnRoutePlanEnterGroundTrack(pair.Entry);
				lineSeg.Add(pair.Entry);
			}
			return lineSeg;
		}

		public static IReadOnlyList<IWaypoint> ConnectExitEntry(IWaypoint exit, IWaypoint entry, IFlightPlanGenerator generator,
			IZoneRouteConstraints zoneRouteConstraints)
		{
			var pair = new ExitEntryPair(exit, entry);
			return ConnectExitEntryPairs(new List<ExitEntryPair>() {pair}, generator, zoneRouteConstraints);
		}

		private static IReadOnlyList<IWaypoint> GetTurnaround(ExitEntryPair pair, IFlightPlanGenerator generator, IZoneRouteConstraints zoneRouteConstraints)
		{
			var lineSeg = new List<IWaypoint>();

			var rowSpacing = zoneRouteConstraints.CameraAgl * Math.Tan(zoneRouteConstraints.CameraFieldOfView.ToRadians() / 2) * 2 * (100 - zoneRouteConstraints.CameraDesiredSegmentOverlap) / 100;

			// The turn is right when the entry lies clockwise of the exit heading;
			// exitPerpendicular then points from the exit row toward the next row.
			var turningRight = TurningRight(Earth.BearingDegBetween(pair.Exit.Location.LatLon, pair.Entry.Location.LatLon), pair.Exit.Bearing);
			var exitPerpendicular =
				NormalizeBearing(pair.Exit.Bearing +
								 (turningRight
									 ? 90
									 : -90)); // on exit side of turnaround, go left or right 90 degrees of exit bearing
			var entryPerpendicular = NormalizeBearing(exitPerpendicular + 180);
			var r = zoneRouteConstraints.VehicleMinTurningRadius;
			var xDeltaMin = rowSpacing;
			// exitP is the exit moved one row over onto the next row's line; perpDistance is how
			// far the entry is staggered along that line, and perpBelow says the entry lies behind
			// exitP relative to the entry heading.
			var exitP = Earth.ProjectLocationAlongBearing(pair.Exit.Location.LatLon, exitPerpendicular,
				xDeltaMin); // Minimal length turn so that the aircraft is in a straight line
			var perpendicularDistanceToEntryeEntry = NormalizeBearing(Earth.BearingDegBetween(exitP, pair.Entry.Location.LatLon) - pair.Entry.Bearing);
			var perpBelow = perpendicularDistanceToEntryeEntry > 90 && perpendicularDistanceToEntryeEntry < 270;
			var perpDistance = Earth.DistanceBetween(exitP, pair.Entry.Location.LatLon);

			// if gap is large enough that we can make a full turnaround
			if (rowSpacing > zoneRouteConstraints.VehicleMinTurningRadius * 2)
			{
				// Wide gap: one circle of radius r beside the exit and one beside a point
				// stabilization distance before the entry (the entry projected along the exit
				// heading); the path is an arc, a straight leg, and another arc.
				var circumference = 2 * Math.PI * zoneRouteConstraints.VehicleMinTurningRadius;
				var expInitStab = zoneRouteConstraints.VehicleImageCaptureOnMinStabilizationDistance;

				var orbitPoint1 = Earth.ProjectLocationAlongBearing(pair.Exit.Location.LatLon, exitPerpendicular, r);
				var offsetEntry = Earth.ProjectLocationAlongBearing(pair.Entry.Location.LatLon, pair.Exit.Bearing, expInitStab);
				var orbitPoint2 = Earth.ProjectLocationAlongBearing(offsetEntry, entryPerpendicular, r);
				var centerBearing = Earth.BearingDegBetween(orbitPoint1, orbitPoint2);

				var exitbp = turningRight
					? Polyline.NormalizeBearing(centerBearing - 90)
					: Polyline.NormalizeBearing(centerBearing + 90);
				var entrybp = turningRight
					? Polyline.NormalizeBearing(centerBearing - 90)
					: Polyline.NormalizeBearing(centerBearing + 90);
				var middleline = Earth.ProjectLocationAlongBearing(orbitPoint2, entrybp, r);

				IReadOnlyList<IWaypoint> exit = null;
				IReadOnlyList<IWaypoint> entry = null;
				double exitArcLen = 0;
				double entryArcLen = 0;
				if (turningRight)
				{
					exit = CreateArc(zoneRouteConstraints, generator, orbitPoint2, entrybp, exitPerpendicular, Rotation.CW, r);
					exitArcLen = (NormalizeBearing(exitPerpendicular - entrybp).ToRadians()) * r;
					entry = CreateArc(zoneRouteConstraints, generator, orbitPoint1, entryPerpendicular, exitbp, Rotation.CW, r);
					entryArcLen = (NormalizeBearing(exitbp - entryPerpendicular).ToRadians()) * r;
				}
				else
				{

					exit = CreateArc(zoneRouteConstraints, generator, orbitPoint2, entrybp, exitPerpendicular, Rotation.CCW, r);
					exitArcLen = NormalizeBearing(entrybp - exitPerpendicular).ToRadians() * r;
					entry = CreateArc(zoneRouteConstraints, generator, orbitPoint1, entryPerpendicular, exitbp, Rotation.CCW, r);
					entryArcLen = NormalizeBearing(entryPerpendicular - exitbp).ToRadians() * r;
				}

				var minSegLen = zoneRouteConstraints.VehicleMinSegmentLength;
				// Arcs shorter than the minimum segment, or within it of a full circle, are
				// dropped: with r = 50 m and a 100 m minimum, a 78.5 m quarter arc is dropped.
				if (entryArcLen > minSegLen && entryArcLen < (circumference - minSegLen))
					lineSeg.AddRange(entry);
				// The straight leg's end is kept only when farther than the minimum segment from
				// the first arc's end, measured even if that arc was dropped.
				if (Earth.DistanceBetween(entry[entry.Count - 1].Location.LatLon, middleline) > minSegLen)
				{
					var middlePoint = new Waypoint(middleline, "", "");
					generator.OnRoutePlanTurnLineSegment(middlePoint);
					lineSeg.Add(middlePoint);
				}
				if (exitArcLen > minSegLen && exitArcLen < (circumference - minSegLen))
					lineSeg.AddRange(exit);
			}
			else
			{
				// gap is too small, so we have to turn around on ourselves
				var yDeltaMin = Math.Sqrt((4 * r * r) - (xDeltaMin * xDeltaMin));
				// yDeltaMin is the along-track offset that puts two radius-r circles 2r apart at a
				// sideways offset of one row: r = 50 m and 60 m spacing give sqrt(10000 − 3600) =
				// 80 m. NaN is only logged; the turn is still built.
				if (yDeltaMin.Equals(double.NaN))
				{
					Logger.Instance.LogMessage($"ZoneRouteStitcher.GetTurnaround - yDeltaMin is NaN");
				}
				double exitLenAlongBearing = 0;
				double entryLenAlongBearing = 0;

				// Entry behind exitP: the turn point lies yDeltaMin, or the stabilization distance
				// if larger, beyond the entry, and the straight leg from the exit adds the
				// stagger.
				if (perpBelow)
				{
					exitLenAlongBearing = yDeltaMin;
					if (zoneRouteConstraints.VehicleImageCaptureOnMinStabilizationDistance > yDeltaMin)
					{
						var extra = zoneRouteConstraints.VehicleImageCaptureOnMinStabilizationDistance - yDeltaMin;
						exitLenAlongBearing += extra;
					}

					entryLenAlongBearing = perpDistance + exitLenAlongBearing - yDeltaMin;

					var check = Math.Abs(exitLenAlongBearing + perpDistance - entryLenAlongBearing - yDeltaMin);

					if (check > 1)
						Logger.Instance.LogMessage($"ZoneRouteStitcher.GetTurnaround-Exit below entry- got {check} expected < 1");
				}
				else
				{
					// Entry ahead of exitP: the turn point lies stagger plus yDeltaMin beyond the
					// entry, and a straight leg appears only when padding up to the stabilization
					// distance.
					exitLenAlongBearing = perpDistance + yDeltaMin;
					if (exitLenAlongBearing < zoneRouteConstraints.VehicleImageCaptureOnMinStabilizationDistance)
					{
						var extra = zoneRouteConstraints.VehicleImageCaptureOnMinStabilizationDistance - exitLenAlongBearing;
						exitLenAlongBearing += extra;
						entryLenAlongBearing += extra;
					}
					var check = Math.Abs(exitLenAlongBearing - perpDistance - entryLenAlongBearing - yDeltaMin);

					if (check > 1)
						Logger.Instance.LogMessage($"ZoneRouteStitcher.GetTurnaround-Exit above entry- got {check} expected < 1");
				}
				// The first circle is centred r from entryP toward the exit row, the second
				// xDeltaMin further over and yDeltaMin back, so in the example the centres are
				// sqrt(60² + 80²) = 100 m = 2r apart, which the check below verifies within 2 m.
				var entryP = Earth.ProjectLocationAlongBearing(pair.Entry.Location.LatLon, pair.Exit.Bearing, exitLenAlongBearing);
				var orbitPoint1 = Earth.ProjectLocationAlongBearing(entryP, entryPerpendicular, r);
				var orbitPoint2 = Earth.ProjectLocationAlongBearing(orbitPoint1, entryPerpendicular, xDeltaMin);
				orbitPoint2 = Earth.ProjectLocationAlongBearing(orbitPoint2, pair.Entry.Bearing, yDeltaMin);
				var bearingOrbit1 = Earth.BearingDegBetween(orbitPoint1, orbitPoint2);
				var bearingOrbit2 = Earth.BearingDegBetween(orbitPoint2, orbitPoint1);

				var twoR = Earth.DistanceBetween(orbitPoint1, orbitPoint2);
				if (Math.Abs(twoR - 2 * r) > 2)
					Logger.Instance.LogMessage($"ZoneRouteStitcher: twoR got: {twoR} expected: {2 * r} EntryLA: {exitLenAlongBearing} ExitLA:{entryLenAlongBearing} perpDistanceToEntry: {perpDistance} perpBelow: {perpBelow.ToString()} xDelta: {xDeltaMin} yDelta: {yDeltaMin}");

				IReadOnlyList<IWaypoint> exit = null;
				IReadOnlyList<IWaypoint> entry = null;
				double entryBearing = 0;
				double exitBearing = 0;

				// The arc around orbitPoint1 runs from the touching point to entryP in the turn
				// direction; the arc around orbitPoint2 runs from exitPerpendicular to that same
				// midpoint between centres in the opposite direction, forming a reverse curve.
				if (turningRight)
				{
					exitBearing = (NormalizeBearing(Earth.BearingDegBetween(orbitPoint1, entryP)));
					entryBearing = NormalizeBearing(bearingOrbit1);
					entry = CreateArc(zoneRouteConstraints, generator, orbitPoint1, entryBearing, exitBearing, Rotation.CW, r);
				}
				else
				{
					exitBearing = (NormalizeBearing(Earth.BearingDegBetween(orbitPoint1, entryP)));
					entryBearing = NormalizeBearing(bearingOrbit1);
					entry = CreateArc(zoneRouteConstraints, generator, orbitPoint1, entryBearing, exitBearing, Rotation.CCW, r);
				}

				entryBearing = exitPerpendicular;
				exitBearing = bearingOrbit2;

				exit = CreateArc(zoneRouteConstraints, generator, orbitPoint2, entryBearing, exitBearing, turningRight ? Rotation.CCW : Rotation.CW, r);

				if (entryLenAlongBearing > zoneRouteConstraints.VehicleMinSegmentLength)
				{
					var gbsp = new Waypoint(Earth.ProjectLocationAlongBearing(pair.Exit.Location.LatLon, pair.Exit.Bearing, entryLenAlongBearing), "", "");
					generator.OnRoutePlanTurnLineSegment(gbsp);
					lineSeg.Add(gbsp);
				}

				lineSeg.AddRange(exit);
				lineSeg.AddRange(entry);

			}
			return lineSeg;
		}


		/// <summary>
		/// Creates an arc from an orbit point, no checks for validity
		/// </summary>
		public static IReadOnlyList<IWaypoint> CreateArc(IZoneRouteConstraints zoneRouteConstraints, IFlightPlanGenerator generator, LatLon orbitPoint, double startBearing, double endBearing, Rotation rotation, double alternateTurnRadius = -1, int addedRevs = 0)
		{
			// A radius of -1, matched within 0.01, means use VehicleMinTurningRadius; arc point
			// density and added revolutions pass through unchanged.
			return Polyline.CreateArc(Math.Abs(alternateTurnRadius - (-1)) < .01 ? zoneRouteConstraints.VehicleMinTurningRadius : alternateTurnRadius, generator, orbitPoint, startBearing, endBearing, rotation,  zoneRouteConstraints.ArcPointsModulus, zoneRouteConstraints.MaxArcPointRadialSeparation, addedRevs);
		}


		public static double NormalizeBearing(double bearing)
		{
			return Polyline.NormalizeBearing(bearing);
		}

		public static bool TurningRight(double bearingExitToEntry, double bearingExit)
		{
			return Polyline.GetRotation(bearingExitToEntry, bearingExit) == Rotation.CW;
		}

		private static IReadOnlyList<ExitEntryPair> GetExitEntryPairs(IReadOnlyList<IWaypoint> waypoints)
		{
			var pairs = new List<ExitEntryPair>();
			// For scan points e0 x0 e1 x1 e2 x2, i = 1 and 3 give (x0, e1) and (x1, e2); the first
			// entry and last exit are handled by ConnectRoute.
			for (var i = 1; i < waypoints.Count - 1; i += 2)
			{
				pairs.Add(new ExitEntryPair(waypoints[i], waypoints[i + 1]));
			}
			return pairs;
		}

		public static double GetRouteLength(IReadOnlyList<IWaypoint> route)
		{
			double tl = 0;
			// Sums straight distances between consecutive waypoints; fewer than two points give 0.
			for (var i = 0; i < route.Count - 1; i++)
			{
				tl += Earth.DistanceBetween(route[i].Location.LatLon, route[i + 1].Location.LatLon);
			}
			return tl;
		}

		private class ExitEntryPair : Tuple<IWaypoint, IWaypoint>
		{
			public ExitEntryPair(IWaypoint exit, IWaypoint entry) : base(exit, entry)
			{
			}

			public IWaypoint Exit => Item1;

			public IWaypoint Entry => Item2;
		}
	}
}
