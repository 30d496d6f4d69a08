/*
 * Turns area geometries into flight plans. Each public method routes the area or reuses an already
 * flown path, stitches takeoff and landing onto it, and adjusts altitudes with the DTED provider.
 * It then runs MissionChecker, whose MissionError reaches the caller uncaught. Finally it converts
 * segments to waypoints and wraps them in a FlightPlan. A plan is built only when the stitched
 * route is shorter than VehicleMaxDistance; otherwise null stands in its place.
 */
namespace com.ixberel.pgcs.Quantix
{
    using com.ixberel.portable;
    using com.ixberel.portable.geo;
    using FlightPlanManager;
    using System;
    using System.Collections.Generic;

    public class MissionPlanner
    {

        /// <summary>
        /// A value of -1 marks imagingAgl as not given, which keeps the CameraAgl of a freshly
        /// constructed ZoneRouteConstraints. The single geometry is wrapped in a list and handed to
        /// the list overload.
        /// </summary>
        public FlightPlan GetMission(GeometryDefinition geometry, LatLon takeOff, LatLon land, IDtedProvider dtedProvider, string gcsVersion, string imagingUserType, double imagingAgl = -1, double imagingOverlap = -1)
        {
            ZoneRouteConstraints constraints = new ZoneRouteConstraints();

            if (imagingAgl != -1)
            {
                constraints.CameraAgl = imagingAgl;
            }

            return GetMission(new List<GeometryDefinition>() { geometry }, takeOff, land, constraints, dtedProvider, gcsVersion, imagingUserType);

        }

        /// <summary>
        /// Only AreaDefinition geometries add a route. Each is routed on its own with the same
        /// takeoff, land and constraints before StitchMissions joins them. The plan records
        /// geometries[0], so the list must not be empty.
        /// </summary>
        public FlightPlan GetMission(List<GeometryDefinition> geometries, LatLon takeOff, LatLon land, ZoneRouteConstraints constraints, IDtedProvider dtedProvider, string gcsVersion = "", string imagingUserType = "")
        {
            List<List<RouteSegment>> routes = new List<List<RouteSegment>>();
            foreach (GeometryDefinition geometry in geometries)
            {
                switch (geometry.geometryType)
                {
                    case GeometryType.AreaDefinition:
                        AreaRouter router = new AreaRouter();
                        routes.Add(router.GetRoute(new List<LatLon>(geometry.Coordinates), takeOff, land, constraints));
                        break;
                    case GeometryType.PathDefinition:
                        break;
                }
            }

            List<RouteSegment> stitchedRoute = MissionStitcher.StitchMissions(routes, takeOff, land, constraints);

            //SHIFT THe ALTITUDE UP TO MATCH THE BASE OF THE DTED DATA

            MissionStitcher.AdjustAltitued(ref stitchedRoute, constraints, dtedProvider);

            MissionChecker.SanityCheck(stitchedRoute, dtedProvider, constraints);

            List<Waypoint> waypoints = MissionStitcher.SegmentsToWaypoints(stitchedRoute);

            FlightPlan flightPlan = null;

            // The comparison is strict, so a route exactly VehicleMaxDistance long yields a null
            // plan. Guid.NewGuid gives each plan a distinct value.
            if (stitchedRoute != null && constraints.VehicleMaxDistance > MissionRouter.GetRouteLength(stitchedRoute))
            {

                flightPlan = new FlightPlan(
                Guid.NewGuid().ToString(),
                geometries[0],
                constraints,
                waypoints,
                gcsVersion,
                imagingUserType,
                null,
                null,
                "Unknown",
                0);
            }

            return flightPlan;

        }


        /// <summary>
        /// Rebuilds a plan for the remainder of a collection that was already partly flown. The
        /// path waypoints are turned back into segments, and the leading ones are dropped, their
        /// count being last_point.ID converted to an integer. Non-imaging segments at both ends are
        /// then stripped, so the resumed route starts and ends on an imaging leg before it is
        /// stitched to the given takeoff and land.
        /// </summary>
        public FlightPlan ResumeCollect(List<Waypoint> path, Waypoint last_point, LatLon takeOff, GeometryDefinition geometry, LatLon land, IDtedProvider dtedProvider, string gcsVersion = "", string imagingUserType = "", double imagingAgl = -1, double imagingOverlap = -1)
        {

            FlightPlan flightPlan = null;
            ZoneRouteConstraints constraints = new ZoneRouteConstraints();

            if (imagingAgl != -1)
            {
                constraints.CameraAgl = imagingAgl;
            }
            
            List<RouteSegment> path_segments = MissionStitcher.WaypointsToSegments(path);


            //take off the waypoints that have been completed
            int last_point_number = System.Convert.ToInt32(last_point.ID);
            
            // Removes index 0 repeatedly. With an ID of 3, the original segments 0, 1 and 2 are
            // dropped.
            for(int i = 0; i < last_point_number; i++)
            {
                path_segments.RemoveAt(0);
            }


            //Take off the end waypoints that are not the imaging in a row  
            while (path_segments[0].imagingEnabled == false)
            {
                path_segments.RemoveAt(0);
            }

            // Trims from the end the same way. Each RemoveAt shortens the list by one, so i keeps
            // pointing at the new last element. Both trims need at least one imaging segment left,
            // or the indexer throws ArgumentOutOfRangeException.
            for (int i = path_segments.Count - 1; path_segments[i].imagingEnabled == false; i--)
            {
                path_segments.RemoveAt(i);
            }

            List<RouteSegment> stitchedRoute = MissionStitcher.StitchMission(path_segments, takeOff, land, constraints);

            //SHIFT THe ALTITUDE UP TO MATCH THE BASE OF THE DTED DATA

            MissionStitcher.AdjustAltitued(ref stitchedRoute, constraints, dtedProvider);

            MissionChecker.SanityCheck(stitchedRoute, dtedProvider, constraints);

            List<Waypoint> waypoints = MissionStitcher.SegmentsToWaypoints(stitchedRoute);


            if (stitchedRoute != null && constraints.VehicleMaxDistance > MissionRouter.GetRouteLength(stitchedRoute))
            {

                flightPlan = new FlightPlan(
                Guid.NewGuid().ToString(),
                geometry,
                constraints,
                waypoints,
                gcsVersion,
                imagingUserType,
                null,
                null,
                "Unknown",
                0);
            }

            return flightPlan;


        }




        /// <summary>
        /// Splits one area route into numPartitions plans, each stitched to the same takeoff and
        /// land. numPartitions must be at least 1. An entry is null when its partition holds no
        /// imaging leg or its route is not shorter than VehicleMaxDistance.
        /// </summary>
        public List<FlightPlan> GetMissions(GeometryDefinition geometry, LatLon takeOff, LatLon land, ZoneRouteConstraints constraints, IDtedProvider dtedProvider, int numPartitions, string gcsVersion = "", string imagingUserType = "")
        {
            List<RouteSegment> route = null;
            List<FlightPlan> flightPlans = new List<FlightPlan>();

            switch (geometry.geometryType)
            {
                case GeometryType.AreaDefinition:
                    AreaRouter router = new AreaRouter();
                    route = router.GetRoute(new List<LatLon>(geometry.Coordinates), takeOff, land, constraints);
                    break;
                case GeometryType.PathDefinition:
                    break;
            }


            List<RouteSegment>[] subroutes;


            subroutes = new List<RouteSegment>[numPartitions];
            // The partition size comes from the whole route's segment count. 23 segments over 3
            // partitions gives 7, so the partitions start at 0, 7 and 14 and the last one runs to
            // 22. The geometry must be an AreaDefinition, since route stays null otherwise.
            int number_imaging_legs = route.Count;
            int number_imaging_legs_per_partion = number_imaging_legs / numPartitions;

            for (int i = 0; i < numPartitions; i++)
            {
                subroutes[i] = new List<RouteSegment>();
                int lower_segmant_index = i * number_imaging_legs_per_partion;

                // Moves a partition's start forward past non-imaging segments so it opens on an
                // imaging leg. For any partition but the last, if this passes the nominal end (i +
                // 1) * size, the next loop adds nothing.
                while (lower_segmant_index < route.Count && route[lower_segmant_index].imagingEnabled == false)
                {
                    lower_segmant_index++;
                }

                int location_index = lower_segmant_index;

                while (location_index < (i + 1) * number_imaging_legs_per_partion)
                {
                    subroutes[i].Add(route[location_index++]);
                }

                //In the case of uneven partitions, the last partition takes the remaining legs
                if (i == numPartitions - 1)
                {

                    while (location_index < number_imaging_legs)
                    {
                        subroutes[i].Add(route[location_index++]);
                    }
                }

                //Shorten each Route to end on an imaging Leg
                int upper_segment_index = subroutes[i].Count - 1;

                while (upper_segment_index >= 0 && subroutes[i][upper_segment_index].imagingEnabled == false)
                {
                    subroutes[i].RemoveAt(upper_segment_index);
                    upper_segment_index--;
                }

                // Adding null keeps flightPlans index-aligned with the partitions, so entry i
                // always describes partition i.
                if (subroutes[i].Count == 0)
                {
                    flightPlans.Add(null);
                    continue;
                }


                // Each partition is stitched on its own to the shared takeoff and land, so every
                // plan starts and ends at the same two points.
                List<RouteSegment> stitchedRoute = MissionStitcher.StitchMission(subroutes[i], takeOff, land, constraints);

                //SHIFT THe ALTITUDE UP TO MATCH THE BASE OF THE DTED DATA

                MissionStitcher.AdjustAltitued(ref stitchedRoute, constraints, dtedProvider);

                MissionChecker.SanityCheck(stitchedRoute, dtedProvider, constraints);

                List<Waypoint> waypoints = MissionStitcher.SegmentsToWaypoints(stitchedRoute);

                FlightPlan flightPlan = null;

                if (stitchedRoute != null && constraints.VehicleMaxDistance > MissionRouter.GetRouteLength(stitchedRoute))
                {

                    flightPlan = new FlightPlan(
                    Guid.NewGuid().ToString(),
                    geometry,
                    constraints,
                    waypoints,
                    gcsVersion,
                    imagingUserType,
                    null,
                    null,
                    "Unknown",
                    0);
                }

                flightPlans.Add(flightPlan);
            } //end for each subroute

            return flightPlans;

        } //end GetMissions
    }
}
