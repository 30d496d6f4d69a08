/*
 * Result of one heading trial: the full route, its scan rows, its length and the heading;
 * ElapsedTime stays settable so the router can stamp the total search time afterwards.
 */
using System;
using System.Collections.Generic;

namespace com.ixberel.portable.geo.zone
{
	public class OptimalZoneRoute
	{
		public OptimalZoneRoute(IReadOnlyList<IWaypoint> bestRoute, IReadOnlyList<IWaypoint> bestScan, double length, double angle, long elapsedTimeMs = 0)
		{
			BestRoute = bestRoute;
			BestScan = bestScan;
			Length = length;
			Angle = angle;
			ElapsedTime = TimeSpan.FromMilliseconds(elapsedTimeMs);
		}

		public IReadOnlyList<IWaypoint> BestRoute { get; }
		public IReadOnlyList<IWaypoint> BestScan { get; }
		public double Length { get; }
		public double Angle { get; }
		public TimeSpan ElapsedTime { get; set; }
	}
}
