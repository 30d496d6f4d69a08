/*
 * Searches scan headings from startAngle toward endAngle in fixed steps for the best zone route.
 * Headings run in batches of at most concurrentTasks tasks; each builds the scan with
 * EarthZoneRouter, sets terrain height and altitude on every point, stitches takeoff and landing
 * with ZoneRouteStitcher and measures the length. The method blocks until all batches finish and
 * returns an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using com.ixberel.portable.ClipperLib;

namespace com.ixberel.portable.geo.zone
{
	public class OptimalZoneRouter
	{
		private const string TAG = "OptimalZoneRouter";
		private const int DEGREE_INCREMENT_DEFAULT = 15;
		private const double DEGREE_MAX_DEFAULT = 360;
		private const double DEGREE_START_DEFAULT = 0;
		private const int CONCURRENT_TASKS_DEFAULT = 4;

		private readonly int concurrentTasks;
		private readonly IFlightPlanGenerator generator;
		private readonly LatLon land;
		private readonly IEnumerable<LatLon> polygon;
		private readonly LatLon takeOff;
		private readonly IZoneRouteConstraints zoneRouteConstraints;
		private readonly IDtedProvider dtedProvider;

		public OptimalZoneRouter(IFlightPlanGenerator generator, IDtedProvider dtedProvider, IEnumerable<LatLon> polygon, LatLon takeOff, LatLon land, IZoneRouteConstraints contraints, int concurrentTasks = CONCURRENT_TASKS_DEFAULT)
		{
			this.generator = generator;
			this.dtedProvider = dtedProvider;
			this.polygon = polygon;
			this.takeOff = takeOff;
			this.land = land;
			this.concurrentTasks = concurrentTasks;
			this.zoneRouteConstraints = contraints;
		}

		public Task<OptimalZoneRoute> GetOptimalRoute(double startAngle = DEGREE_START_DEFAULT, double endAngle = DEGREE_MAX_DEFAULT, double increment = DEGREE_INCREMENT_DEFAULT)
		{
			OptimalZoneRoute optimalRoute = null;
			var tokenSource2 = new CancellationTokenSource();
			var startAngleTask = startAngle;
			var startTime = DateTime.UtcNow;
			var steps = endAngle - startAngle;
			// Rounds the heading count up: 0 to 100 by 15 gives 6, and 6 · 15 < 100 makes it 7,
			// trying 0 through 90; endAngle itself is never tried, and if endAngle ≤ startAngle
			// the loop never runs and the result is null.
			var stepCount = (int)(steps / increment);

			if (stepCount * increment < steps)
			{
				stepCount++;
			}

			for (var i = 0; i < stepCount;)
			{
				var remaining = Math.Max(0, Math.Min(concurrentTasks, stepCount - i));
				var tasks = new Task<OptimalZoneRoute>[remaining];
				// Every heading is tried once, so trials that throw still end the loop.
				i += remaining;

				try
				{
					for (var threadCount = 0; threadCount < remaining; threadCount++)
					{
						// Each trial gets its own generator from GetNewInstance, since the
						// stitcher calls generator hooks while building; the heading travels in
						// the state object because startAngleTask changes after the task is
						// queued.
						var parms = new TaskParameters(generator.GetNewInstance(), dtedProvider, polygon, takeOff, land, zoneRouteConstraints, startAngleTask);

						tasks[threadCount] = Task.Factory.StartNew(parmsPassedIn =>
						{
							var parms2 = (TaskParameters)parmsPassedIn;

							var gen = parms2.Generator;
							var poly = parms2.Polygon;
							var zrc = parms2.ZoneRouteConstraints;
							var e = parms2.Land;
							var t = parms2.Takeoff;
							var a = parms2.Angle;
							var scan = EarthZoneRouter.GetRoute(t, poly, zrc, a);

							foreach (var pt in scan)
							{
								pt.Location.Dted = parms2.DtedProvider.GetDted(pt.Location.Lat, pt.Location.Lon);
								pt.Location.Agl = zrc.CameraAgl;
							}

							var route = ZoneRouteStitcher.ConnectRoute(t, scan, e, zrc, gen);
							var length = ZoneRouteStitcher.GetRouteLength(route);

							return new OptimalZoneRoute(route, scan, length, a);
						}, parms, TaskCreationOptions.AttachedToParent);

						startAngleTask += increment;
					}

					// Waits 10 ms on a token that is never cancelled; Result below blocks on each
					// task anyway.
					tokenSource2.Token.WaitHandle.WaitOne(10);

					for (var sendCount = 0; sendCount < remaining; sendCount++)
					{
						// A faulted task throws here; the catch logs it and the remaining results
						// of that batch are not compared.
						var result = tasks[sendCount].Result;

						// Fewest scan waypoints (fewest rows) wins; on a tie the shorter route
						// wins, and on a full tie the earlier heading stays.
						if (optimalRoute == null)
						{
							optimalRoute = result;
						}
						else
						{
							if (result.BestScan.Count < optimalRoute.BestScan.Count)
								optimalRoute = result;
							else if (result.BestScan.Count == optimalRoute.BestScan.Count)
							{
								if (result.Length < optimalRoute.Length)
									optimalRoute = result;
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Instance.LogException(ex);
				}
				finally
				{
					if (optimalRoute != null)
					{
						optimalRoute.ElapsedTime = DateTime.UtcNow - startTime;
					}
				}
			}
			return Task.FromResult(optimalRoute);
		}

		private class TaskParameters
		{
			public TaskParameters(IFlightPlanGenerator generator, IDtedProvider dtedProvider, IEnumerable<LatLon> polygon, LatLon takeoff, LatLon land, IZoneRouteConstraints zoneRouteConstraints, double angle)
			{
				Generator = generator;
				DtedProvider = dtedProvider;
				Takeoff = takeoff;
				Land = land;
				ZoneRouteConstraints = zoneRouteConstraints;
				Angle = angle;
				Polygon = polygon;
			}

			public IFlightPlanGenerator Generator { get; }
			public IDtedProvider DtedProvider { get; }
			public IEnumerable<LatLon> Polygon { get; }
			public LatLon Takeoff { get; }
			public LatLon Land { get; }
			public IZoneRouteConstraints ZoneRouteConstraints { get; }
			public double Angle { get; }
		}
	}
}
