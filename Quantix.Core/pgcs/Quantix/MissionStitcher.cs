/*
 * Turns lists of route segments into one flyable mission and then shapes its altitude profile.
 * StitchMissions chains several routes by matching each route's first start point to the previous
 * route's last end point, then joins them with launch, transfer and landing paths from
 * MissionRouter; StitchMission wraps a single route the same way. AdjustAltitued loads terrain and
 * camera AGL on every point, limits the climb after takeoff and the descent before landing to the
 * vehicle's maximum grade (removing spare turn segments or adding revolutions), and finally ramps
 * the gaps between imaging segments. All altitude passes change the shared waypoint locations in
 * place. SegmentsToWaypoints and WaypointsToSegments convert between segment lists and waypoint
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.ixberel.portable;
using com.ixberel.portable.geo;

namespace com.ixberel.pgcs.Quantix
{
	/// <summary>
	/// Has no state; every member is static and works only on the lists passed in.
	/// </summary>
	public class MissionStitcher
	{

		/// <summary>
		/// Each route's first and last segments are dropped and replaced by connecting paths. The
		/// first route gets a launch path to its second segment's start, and later routes get a
		/// transfer from the previous route's last segment start. Only the final route gets a
		/// landing path. Routes that never link to the takeoff point or to the chain are left out.
		/// </summary>
		public static List<RouteSegment> StitchMissions(List<List<RouteSegment>> routes, LatLon takeoff, LatLon landing, ZoneRouteConstraints zoneRouteConstraints)
		{
			List<RouteSegment> stitchedlist = new List<RouteSegment>();
			List<List<RouteSegment>> orderedroutes = new List<List<RouteSegment>>();
			// One pass per route lets the chain grow even when routes arrive out of order, since a
			// pass may only find the next link after an earlier-listed route was added.
			for (int x=0; x < routes.Count; x++)
			{
				
				foreach (List<RouteSegment> list in routes)
				{
					// List equality is by reference, so the same list object is never added twice.
					if (orderedroutes.Contains(list))
					{
						continue;
					}
					// Coordinates must match exactly, and any route starting at the takeoff point
					// is accepted wherever the chain stands.
					if (list[0].start.Location.Lat == takeoff.Lat && list[0].start.Location.Lon == takeoff.Lon)
					{
						orderedroutes.Add (list);
					} 
					else if (orderedroutes.Count > 0 && list[0].start.Location.Lat == orderedroutes.Last().Last().end.Location.Lat
						&& list[0].start.Location.Lon == orderedroutes.Last().Last().end.Location.Lon)
					{
						orderedroutes.Add (list);
					}
				}
				
			}

			for (int i = 0; i < orderedroutes.Count; i++)
			{

				if (i == 0)
				{
					// add in route between last airport and takeoff
					stitchedlist.AddRange(MissionRouter.GetLaunchPath(orderedroutes[i][0].start, orderedroutes [i] [1].start, zoneRouteConstraints));
				}
				else
				{
					// add in route between last landing site and next takeoff
					stitchedlist.AddRange(MissionRouter.GetAtoB(orderedroutes[i-1].Last().start, orderedroutes[i][1].start, zoneRouteConstraints));
				}

				// add all the mission segments
				int lastRouteSeg = orderedroutes [i].Count - 1;
				// Skips index 0 and the last index, so a route with two segments contributes
				// nothing here.
				for (int j = 1; j < lastRouteSeg; j++)
				{
					stitchedlist.Add(orderedroutes[i][j]);
				}

				// if this is the last mission, then route from last landing site to landing site
				if (i == orderedroutes.Count-1)
				{
					// The second-to-last segment's end starts the landing path, and the last
					// segment's end is its destination.
					stitchedlist.AddRange(MissionRouter.GetLandPath(orderedroutes[i][lastRouteSeg-1].end, orderedroutes[i][lastRouteSeg].end, zoneRouteConstraints));
				}
			}
			return stitchedlist;
		}

		/// <summary>
		/// Keeps every segment of the route and wraps it with a launch path from the takeoff point
		/// and a land path to the landing point.
		/// </summary>
		public static List<RouteSegment> StitchMission(List<RouteSegment> route, LatLon takeoff, LatLon landing, ZoneRouteConstraints zoneRouteConstraints)
		{
			List <RouteSegment> stitchedlist = new List<RouteSegment>();
			// The first waypoint gets its own segment's heading before it is passed to
			// GetLaunchPath; because Waypoint is a reference type, the stitched route sees the
			// same heading.
			route [0].start.Bearing = Earth.BearingDegBetween(route[0].start.Location.LatLon, route[0].end.Location.LatLon);
			stitchedlist.AddRange(MissionRouter.GetLaunchPath(new Waypoint(takeoff, "", ""), route[0].start, zoneRouteConstraints));
			stitchedlist.AddRange(route);
			route.Last().end.Bearing = Earth.BearingDegBetween(route.Last().start.Location.LatLon, route.Last().end.Location.LatLon);
			stitchedlist.AddRange(MissionRouter.GetLandPath(route.Last().end, new Waypoint(landing, "", ""), zoneRouteConstraints));
			return stitchedlist;
		}

		/// <summary>
		/// Terrain and camera AGL are loaded first because the later passes set Agl and then read
		/// Alt from the same location. Takeoff and landing shaping can remove segments, so the
		/// turnaround pass runs last, on the final list.
		/// </summary>
		public static void AdjustAltitued(ref List<RouteSegment> segments, ZoneRouteConstraints zoneRouteConstraints, IDtedProvider dtedProvider)
		{
			foreach (RouteSegment segment in segments)
			{
				AdjustSegmentForDted(segment, zoneRouteConstraints.CameraAgl, dtedProvider);
			}

			AdjustTakeoffAlt(segments, zoneRouteConstraints);
			AdjustLandingAlt(segments, zoneRouteConstraints);
			AdjustTurnaroundAlt(segments);
		}

		/// <summary>
		/// Between consecutive imaging segments, the non-imaging segments get a straight ramp from
		/// one imaging segment's end altitude to the next one's start altitude, spread by length.
		/// Example: going from 100 to 130 over gaps of length 200 and 100 gives a slope of 0.1, so
		/// the segments run 100 to 120 and 120 to 130.
		/// </summary>
		protected static void AdjustTurnaroundAlt(List<RouteSegment> segments)
		{
			// Remove slack from the transitions between imaging segments
			int current = 0;
			while(!segments[++current].imagingEnabled);
			while (true)
			{
				double current_alt = segments[current].end.Location.Alt;
				int current_index = current;
				double total_length = 0;
				// Stops on the next imaging segment or on the second-to-last index, whichever
				// comes first.
				while ((++current) + 1 < segments.Count && !segments[current].imagingEnabled)
				{
					total_length += segments[current].GetLength();
				}
				double end_alt = segments[current].start.Location.Alt;

				// Reaching the last segment means no later imaging segment exists, so the tail
				// keeps the altitudes AdjustLandingAlt gave it.
				if (current + 1 == segments.Count)
				{
					return;
				}
				double deltaAlt = (end_alt - current_alt) / total_length;
				double new_alt = current_alt;

				while (++current_index < current)
				{
					segments[current_index].start.Location.Alt = new_alt;
					new_alt += segments[current_index].GetLength() * deltaAlt;
					// Clamp so the running altitude never passes end_alt.
					if (deltaAlt < 0 && new_alt < end_alt)
						new_alt = end_alt;
					else if (deltaAlt > 0 && new_alt > end_alt)
						new_alt = end_alt;
					segments[current_index].end.Location.Alt = new_alt;
					if (segments[current_index].hasMidpoint)
					{
						segments[current_index].mid.Location.Alt = (segments[current_index].start.Location.Alt + segments[current_index].end.Location.Alt) / 2;
					}
				}

			}
		}
		/// <summary>
		/// Shapes the descent by working backward from the last segment with fixed offsets. The
		/// last segment drops to the ground, -1 holds the hover-transition AGL, and -2 moves toward
		/// the imaging altitude at grade. Segments -3 and -4 are either removed or used to lose
		/// extra height, and from -5 back to the nearest imaging segment the rest is graded.
		/// </summary>
		protected static void AdjustLandingAlt(List<RouteSegment> segments, ZoneRouteConstraints zoneRouteConstraints)
		{
			int landSegIndex = segments.Count - 1;
			double segment_alt;
			double final_alt;
			double deltaAlt;
			int index = 0;

			// Find segment for first turn (landing FF transition turn)
			RouteSegment turn_segment = null;
			// Starting five from the end keeps the fixed tail from being taken as the imaging
			// segment the descent leads to.
			for (int i = landSegIndex - 5; i >= 0; i--)
			{
				if (segments[i].imagingEnabled)
				{
					turn_segment = segments[i];
					break;
				}
			}

			// alt should be location of HoverFPT segment for FFT
			turn_segment.end.Location.Agl = zoneRouteConstraints.CameraAgl;
			// Setting Agl to camera height and then reading Alt gives the altitude the descent
			// must leave from.
			final_alt = turn_segment.end.Location.Alt;

			// Set altitudes of tail segments
			index = 0;
			segments[landSegIndex - index].end.Location.Agl = 0;
			segments[landSegIndex - index].start.Location.Agl = zoneRouteConstraints.VtolTakeOffAgl;
			index = 1;
			segments[landSegIndex - index].end.Location.Agl = zoneRouteConstraints.VtolHoverTransitionAgl;
			segments[landSegIndex - index].mid.Location.Agl = zoneRouteConstraints.VtolHoverTransitionAgl;
			// Segment -1 is level; its start takes the altitude its midpoint got from the
			// hover-transition AGL.
			segment_alt = segments[landSegIndex - index].mid.Location.Alt;
			segments[landSegIndex - index].start.Location.Alt = segment_alt;
			index = 2;
			deltaAlt = GetDeltaAltitude(segments[landSegIndex - index], segment_alt, final_alt, zoneRouteConstraints.VehicleMaxGrade);
			segments[landSegIndex - index].end.Location.Alt = segment_alt;
			segments[landSegIndex - index].start.Location.Alt = segment_alt + deltaAlt;
			segment_alt += deltaAlt;

			// Set altitudes on hover transition
			double total_length = 0;
			for (int i = landSegIndex - 5; !segments[i].imagingEnabled; i--)
			{
				total_length += segments[i].GetLength();
			}
			// Distance needed to close the remaining height at the grade, which is a percentage.
			// Example: 140 of height left at grade 10 needs 1400.
			double max_achievable = Math.Abs(final_alt - segment_alt) * 100 / zoneRouteConstraints.VehicleMaxGrade;

			// If there is enough room, no need for orbit, just change the single segment
			if (total_length >= max_achievable)
			{
				index = 3;
				// This removes the segments at original offsets -3 and -4. landSegIndex is
				// refreshed after each removal, so offset 3 names each of them in turn, and the
				// grade loop then starts at the original offset -5.
				segments.RemoveAt(landSegIndex - index);
				landSegIndex = segments.Count - 1;
				segments.RemoveAt(landSegIndex - index);
				landSegIndex = segments.Count - 1;
			}
			// Need a turn segment
			else
			{
				index = 3;
				deltaAlt = GetDeltaAltitude(segments[landSegIndex - index], segment_alt, final_alt, zoneRouteConstraints.VehicleMaxGrade);
				segments[landSegIndex - index].end.Location.Alt = segment_alt;
				segments[landSegIndex - index].mid.Location.Alt = segment_alt + deltaAlt / 2;
				segment_alt += deltaAlt;
				// Each extra revolution of segment -3 adds twice its first delta, clamped at
				// final_alt. Example: going from 60 toward 200 at grade 10 with 400 of room and a
				// turn of length 300, the first delta is 30 (reaching 90), and two revolutions
				// give 150 and then 210, which is clamped to 200.
				while ((max_achievable = Math.Abs(final_alt - segment_alt) * 100 / zoneRouteConstraints.VehicleMaxGrade) > total_length)
				{
					segments[landSegIndex - index].numRevs++;
					segment_alt += 2 * deltaAlt;
					if (((deltaAlt > 0 && segment_alt > final_alt) || (deltaAlt < 0 && segment_alt < final_alt)))
						segment_alt = final_alt;
				}
				segments[landSegIndex-3].start.Location.Alt = segment_alt;

				index = 4;
				deltaAlt = GetDeltaAltitude(segments[landSegIndex - index], segment_alt, final_alt, zoneRouteConstraints.VehicleMaxGrade);
				segments[landSegIndex - index].end.Location.Alt = segment_alt;
				segments[landSegIndex - index].mid.Location.Alt = segment_alt + deltaAlt / 2;
				segments[landSegIndex - index].start.Location.Alt = segment_alt + deltaAlt;
				segment_alt += deltaAlt;

				index = 5;
			}
			// Adjust the rest for grade
			for (int i = landSegIndex - index; !segments[i].imagingEnabled; i--)
			{
				deltaAlt = GetDeltaAltitude (segments [i], segment_alt, final_alt, zoneRouteConstraints.VehicleMaxGrade);
				segments [i].end.Location.Alt = segment_alt;
				segments [i].start.Location.Alt = segment_alt + deltaAlt;
				if (segments[i].hasMidpoint)
				{
					segments[i].mid.Location.Alt = segment_alt + deltaAlt / 2;
				}
				segment_alt += deltaAlt;
			}
		}
		 
		/// <summary>
		/// Mirrors AdjustLandingAlt but works forward. Segment 0 lifts off from the ground, 1
		/// reaches the forward-flight transition AGL, and 2 moves toward the imaging altitude at
		/// grade. Segments 3 and 4 are removed or kept, and unlike in landing the extra revolutions
		/// go on segment 4.
		/// </summary>
		protected static void AdjustTakeoffAlt(List<RouteSegment> segments, ZoneRouteConstraints zoneRouteConstraints)
		{
			double segment_alt = 0;
			double initial_alt = 0;
			double deltaAlt = 0;
			int index = 0;

			// Find segment for first turn (FF transition turn)

			RouteSegment turn_segment = null;
			foreach(RouteSegment rs in segments)
			{
				// turn_segment is assigned before the test, so with no imaging segment it ends on
				// the last segment.
				if((turn_segment = rs).imagingEnabled)
				{
					break;
				}
			}

			// alt should be location of HoverFPT segment for FFT
			turn_segment.start.Location.Agl = zoneRouteConstraints.CameraAgl;
			initial_alt = turn_segment.start.Location.Alt;

			// Set altitudes of tail segments
			index = 0;
			segments[index].start.Location.Agl = 0;
			segments[index].end.Location.Agl = zoneRouteConstraints.VtolTakeOffAgl;
			index = 1;
			segments[index].start.Location.Agl = zoneRouteConstraints.VtolTakeOffAgl;
			segments[index].mid.Location.Agl = zoneRouteConstraints.VtolForwardFlightTransitionAgl;
			segment_alt = segments[index].mid.Location.Alt;
			segments[index].end.Location.Alt = segment_alt;
			index = 2;
			deltaAlt = GetDeltaAltitude(segments[index], segment_alt, initial_alt, zoneRouteConstraints.VehicleMaxGrade);
			segments[index].start.Location.Alt = segment_alt;
			segments[index].end.Location.Alt = segment_alt + deltaAlt;
			segment_alt += deltaAlt;

			// Set altitudes on hover transition

			double total_length = 0;
			// Measures the stretch from index 5 to the first imaging segment, which the final loop
			// covers in both branches.
			for (int i = 5; !segments[i].imagingEnabled; i++)
			{
				total_length += segments[i].GetLength();
			}
			double max_achievable = Math.Abs(initial_alt - segment_alt) * 100/ zoneRouteConstraints.VehicleMaxGrade;

			// If there is enough room, no need for orbit, just change the single segment
			if (total_length >= max_achievable)
			{
				index = 3;
				// Removing at 3 twice drops the original segments 3 and 4, so the loop below
				// starts at the original segment 5.
				segments.RemoveAt(index);
				segments.RemoveAt(index);
			}
			// Need a turn segment
			else
			{
				index = 3;
				deltaAlt = GetDeltaAltitude(segments[index], segment_alt, initial_alt, zoneRouteConstraints.VehicleMaxGrade);
				segments[index].start.Location.Alt = segment_alt;
				segments[index].mid.Location.Alt = segment_alt + deltaAlt / 2;
				segments[index].end.Location.Alt = segment_alt + deltaAlt;
				segment_alt += deltaAlt;
				index = 4;
				deltaAlt = GetDeltaAltitude (segments [index], segment_alt, initial_alt, zoneRouteConstraints.VehicleMaxGrade);
				segments [index].start.Location.Alt = segment_alt;
				segments[4].mid.Location.Alt = segment_alt + deltaAlt / 2;
				segments [index].end.Location.Alt = segment_alt + deltaAlt;
				segment_alt += deltaAlt;

				while ((max_achievable = Math.Abs(initial_alt - segment_alt) * 100 / zoneRouteConstraints.VehicleMaxGrade) > total_length)
				{
					segments[index].numRevs++;
					segment_alt += 2 * deltaAlt;
					if (((deltaAlt > 0 && segment_alt > initial_alt) || (deltaAlt < 0 && segment_alt < initial_alt)))
						segment_alt = initial_alt;
				}
				// Overwrites the single-pass end value with the total reached after the
				// revolutions.
				segments[index].end.Location.Alt = segment_alt;
				index = 5;
			}
				
			// Adjust the rest for grade
			for (int i = index; !segments[i].imagingEnabled; i++)
			{
				deltaAlt = GetDeltaAltitude (segments [i], segment_alt, initial_alt, zoneRouteConstraints.VehicleMaxGrade);
				segments [i].start.Location.Alt = segment_alt;
				segments[i].end.Location.Alt = segment_alt + deltaAlt;
				if (segments[i].hasMidpoint)
				{
					segments[i].mid.Location.Alt = segment_alt + deltaAlt / 2;
				}
				segment_alt += deltaAlt;
			}
		}

		/// <summary>
		/// Returns the signed altitude change a segment allows at max_grade percent, capped so the
		/// result never passes end_alt. Example: a segment of length 500 at grade 8 allows 40, so
		/// going from 100 toward 120 returns 20 and toward 50 returns -40; equal altitudes return
		/// 0.
		/// </summary>
		protected static double GetDeltaAltitude(RouteSegment segment, double current_alt, double end_alt, double max_grade)
		{
			double deltaAlt = end_alt - current_alt;
			double max_change = segment.GetLength() * max_grade / 100;
			max_change *= (deltaAlt < 0) ? -1 : 1;
			if ((max_change < 0 && current_alt + max_change < end_alt) || (max_change > 0 && current_alt + max_change > end_alt))
			{
				max_change = end_alt - current_alt;
			}
			return max_change;
		}

		/// <summary>
		/// Looks up terrain height and sets AGL for each point; the midpoint is only touched when
		/// the segment has one.
		/// </summary>
		protected static void AdjustSegmentForDted(RouteSegment segment, double agl, IDtedProvider dtedProvider)
		{
			segment.start.Location.Dted = dtedProvider.GetDted(segment.start.Location.Lat, segment.start.Location.Lon);
			segment.start.Location.Agl = agl;
			segment.end.Location.Dted = dtedProvider.GetDted(segment.end.Location.Lat, segment.end.Location.Lon);
			segment.end.Location.Agl = agl;
			if (segment.hasMidpoint)
			{
				segment.mid.Location.Dted = dtedProvider.GetDted(segment.mid.Location.Lat, segment.mid.Location.Lon);
				segment.mid.Location.Agl = agl;
			}
		}

		public static List<Waypoint> SegmentsToWaypoints(List<RouteSegment> segments)
	    {
			List<Waypoint> waypoints = new List<Waypoint>();
			int lastSegmentIndex = segments.Count - 1;
			int i = 0;
			foreach(RouteSegment segment in segments)
			{
				// Each segment formats itself, given its zero-based position and the index of the
				// last segment.
				waypoints.Add(segment.FormatSegmentAsWaypoint(i++, lastSegmentIndex));
			}
			return waypoints;
	    }

		/// <summary>
		/// Each waypoint becomes the end of a segment whose start is the previous waypoint, while
		/// Takeoff and Land use their own waypoint for both ends. For the first waypoint start is
		/// still null, and only those two types don't pass it on.
		/// </summary>
		public static List<RouteSegment> WaypointsToSegments(List<Waypoint> waypoints)
		{
			List<RouteSegment> segments = new List<RouteSegment>();
			Waypoint start = null;
			Location midpoint = null;
			foreach(Waypoint end in waypoints)
			{
				object o = null;
				// A missing ImagingEnabled property leaves the segment non-imaging.
				end.Properties.TryGetValue("ImagingEnabled", out o);
				bool imagingEnabled = false;
				if (o != null)
				{
					imagingEnabled = (bool)o;
				}
			
				string type = end.Type;
				// Type names must match exactly, case included, and unknown types add no segment.
				switch(type)
				{
					case "Takeoff":
						TakeoffSegment toSegment = new TakeoffSegment(end, end);
						toSegment.imagingEnabled = imagingEnabled;
						segments.Add(toSegment);
						break;
					case "Land":
						LandingSegment lSegment = new LandingSegment(end, end);
						lSegment.imagingEnabled = imagingEnabled;
						segments.Add(lSegment);
						break;

					case "FFTransition":
						// The midpoint is stored as JSON text and rebuilt as a Location, then
						// wrapped in a waypoint with a blank type and ID.
						midpoint= Newtonsoft.Json.JsonConvert.DeserializeObject<Location>(end.Properties["Midpoint"].ToString());
						FFTransitionSegment ffSegment = new FFTransitionSegment(start, new Waypoint(midpoint, "", ""), end);
						ffSegment.imagingEnabled = imagingEnabled;
						segments.Add(ffSegment);
						break;

					case "HoverTransition": 
						midpoint= Newtonsoft.Json.JsonConvert.DeserializeObject<Location>(end.Properties["Midpoint"].ToString());
						HoverTransitionSegment hSegment = new HoverTransitionSegment(start, new Waypoint(midpoint, "", ""), end);
						hSegment.imagingEnabled = imagingEnabled;
						segments.Add(hSegment);
						break;

					case "Line":
						LineSegment lSeg = new LineSegment(start, end);
						lSeg.imagingEnabled = imagingEnabled;
						segments.Add(lSeg);
						break;

					case "Arc":
						midpoint= Newtonsoft.Json.JsonConvert.DeserializeObject<Location>(end.Properties["Midpoint"].ToString());
						ArcSegment aSegment = new ArcSegment(start, new Waypoint(midpoint, "", ""), end);
						aSegment.imagingEnabled = imagingEnabled;
						segments.Add(aSegment);
						break;
				}
				// Waypoints of unrecognised type add no segment but still become the next start. The
				// next segment types its start, so it gets a copy sharing the location, and this
				// segment's end keeps its type.
				start = new Waypoint(end.Location, end.Type, end.ID);
			}
			return segments;
		}
	}
}
