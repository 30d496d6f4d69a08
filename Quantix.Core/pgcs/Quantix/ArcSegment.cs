/*
 * Models a curved route segment through three waypoints and turns it into headings, a length and a
 * sampled flight path. Each constructor fixes the midpoint and then calls configure. configure
 * computes the orbit centre and the three-point circle radius, and only then sets the tangent
 * bearings, because SetBearing reads the centre. Geometry is worked in a flat east/north frame
 * whose origin is the start point, with Vector.X as easting and Vector.Y as northing.
 * GetArcPathWithAlt samples the sweep from start, adds numRevs extra laps around the end and ramps
 * altitude; FormatSegmentAsWaypoint stores that path as JSON on the end waypoint.
 */
using System;
using System.Collections.Generic;
using com.ixberel.portable.geo;
using Newtonsoft.Json;
using com.ixberel.portable.geometry;
using com.ixberel.portable.geometry.operation;

namespace com.ixberel.pgcs.Quantix
{
    public class ArcSegment : RouteSegment
    {
        #region Variables

        /// <summary>
        /// Orbit centre as latitude/longitude, set only in configure from the start, mid and end
        /// positions; GetLength, SetBearing and GetRotationDirection all measure bearings from it.
        /// </summary>
        private LatLon orbitPoint;
        /// <summary>
        /// Radius of the circle through start, mid and end, in metres of the local frame. It is the
        /// default sampling radius of GetArcPathWithAlt, while GetLength and the orbit centre use
        /// the constraint turning radius.
        /// </summary>
        private double radius;

        #endregion

        #region Constructors

        public ArcSegment(Waypoint start, Waypoint mid, Waypoint end) : base(start, end)
        {
            // Builds a fresh waypoint from mid's location with empty strings for the remaining
            // arguments, so the ARC typing in configure lands on this new object rather than on
            // the caller's mid.
            this.mid = new Waypoint(mid.Location, "", "");
            configure();
        }

        public ArcSegment(LatLon start, LatLon mid, LatLon end)
            : base(start, end)
        {
            this.mid = new Waypoint(mid, "", "");
            configure();
        }

        public ArcSegment(LatLon refrence, Vector start, Vector mid, Vector end) : base(refrence, start, end)
        {
            // The vector's Y is northing and X is easting, both relative to refrence, hence the
            // swapped order in the tuple.
            this.mid = new Waypoint(Earth.LatLonFromNorthingEasting(refrence, new Tuple<double, double>(mid.Y, mid.X)), "", "");
            configure();
        }

        public ArcSegment(LatLon refrence, Waypoint start, Vector mid, Vector end) : base(refrence, start, end)
        {
            this.mid = new Waypoint(Earth.LatLonFromNorthingEasting(refrence, new Tuple<double, double>(mid.Y, mid.X)), "", "");
            configure();
        }

        public ArcSegment(LatLon refrence, Vector start, Vector mid, Waypoint end) : base(refrence, start, end)
        {
            this.mid = new Waypoint(Earth.LatLonFromNorthingEasting(refrence, new Tuple<double, double>(mid.Y, mid.X)), "", "");
            configure();
        }

        /// <summary>
        /// Order matters: mid must already be set before this runs, and orbitPoint must be computed
        /// before SetBearing, which derives the rotation direction from it.
        /// </summary>
        private void configure()
        {
            segmentType = SegmentType.Arc;
            start.Type = ARC;
            mid.Type = ARC;
            end.Type = ARC;

            imagingEnabled = false;

            orbitPoint = GetOrbitPoint();
            radius = GetRadius();

            SetBearing();
        }

        #endregion

        #region Properties

        #region First Class Properties

        public override bool hasMidpoint
        {
            get
            {
                return true;
            }
        }

        public override Waypoint mid { get; set; }

        public override Waypoint startFF { get { return start; } set { start = value; } }

        public override Waypoint endFF { get { return end; } set { end = value; } }
        #endregion

        #endregion

        #region Functions

        #region First Class Functions

        /// <summary>
        /// Returns the length of the segment in meters.
        /// </summary>
        /// <returns></returns>
        public override double GetLength()
        {
            // The length uses the vehicle's minimum turning radius from a fresh constraints
            // object, not the three-point radius field.
            ZoneRouteConstraints constraints = new ZoneRouteConstraints();
            double turningRadius = constraints.VehicleMinTurningRadius;

            double startBearingRad = Earth.BearingDegBetween(orbitPoint, start.Location.LatLon).ToRadians();
            double endBearingRad = Earth.BearingDegBetween(orbitPoint, end.Location.LatLon).ToRadians();
            
            // The angular sweep from start to end in the chosen rotation direction, scaled by the
            // radius, gives the arc length.
            double arcLength = turningRadius * CalculateArcDistance(startBearingRad, endBearingRad, GetRotationDirection());

            // Each extra revolution adds twice the base arc; for example a 100 m arc with numRevs
            // 1 gives 100 + 100·1·2 = 300 m.
            double arcDistForAllRevs = (arcLength + (arcLength * numRevs * 2)); 

            return Math.Abs(arcDistForAllRevs);
        }

        /// <summary>
        /// Headings are tangent to the circle: clockwise travel adds 90° to the bearing from the
        /// centre, and counter-clockwise travel adds 270°. For example, a start due north of the
        /// centre (0°) gets 90° (east) clockwise or 270° (west) counter-clockwise.
        /// </summary>
        protected override void SetBearing()
        {
            Rotation rotDir = GetRotationDirection();

            double startBearing = Earth.BearingDegBetween(orbitPoint, start.Location.LatLon);
            start.Bearing = rotDir == Rotation.Clockwise ? (startBearing + 90.0) % 360 : (startBearing + 270.0) % 360;

            double endBearing = Earth.BearingDegBetween(orbitPoint, end.Location.LatLon);
            end.Bearing = rotDir == Rotation.Clockwise ? (endBearing + 90.0) % 360 : (endBearing + 270.0) % 360;
        }

        /// <summary>
        /// Returns the same samples as GetArcPathWithAlt with altitude dropped; r keeps the same -1
        /// default meaning.
        /// </summary>
        public List<LatLon> GetArcPath(double r = -1)
        {
            List<LatLon> points = new List<LatLon>();
            foreach(Location location in GetArcPathWithAlt(r))
            {
                points.Add(location.LatLon);
            }
            return points;
        }

        public List<Location> GetArcPathWithAlt(double r = -1)
        {
            List<Location> pointsWithAlt = new List<Location>();
            Tuple<double, double> pointNE = null;
            // -1 is the sentinel for "use the three-point radius"; any other value, including 0,
            // is used as given.
            if (r == -1) r = radius;

            LatLon refrence = start.Location.LatLon;

            pointNE = Earth.NorthingEastingFromLatLon(refrence, start.Location.LatLon);
            Vector startNE = new Vector(pointNE.Item2, pointNE.Item1);
            pointNE = Earth.NorthingEastingFromLatLon(refrence, mid.Location.LatLon);
            Vector midNE = new Vector(pointNE.Item2, pointNE.Item1);
            pointNE = Earth.NorthingEastingFromLatLon(refrence, end.Location.LatLon);
            Vector endNE = new Vector(pointNE.Item2, pointNE.Item1);

            // The centre is placed r metres from mid along the direction from mid toward the
            // midpoint of the start–end chord. For example, start (0,0), mid (10,5) and end (20,0)
            // with r 30 give the direction (0,-1) and the centre (10,-25).
            Vector orbitPointDir = ((endNE + startNE) / 2) - midNE;
            orbitPointDir.Normalize();
            Vector orbitPointNE = midNE + (orbitPointDir * r);

            // Math.Atan2 measures angles from east (X) toward north (Y), unlike the compass
            // bearings used in GetRotationDirection.
            double startBearingRad = System.Math.Atan2(startNE.Y - orbitPointNE.Y, startNE.X - orbitPointNE.X);

            double midBearingRad = System.Math.Atan2(midNE.Y - orbitPointNE.Y, midNE.X - orbitPointNE.X);

            double endBearingRad = System.Math.Atan2(endNE.Y - orbitPointNE.Y, endNE.X - orbitPointNE.X);

            double distCW = CalculateArcDistance(startBearingRad, midBearingRad, Rotation.Clockwise);
            double distCCW = CalculateArcDistance(startBearingRad, midBearingRad, Rotation.CounterClockwise);
            
            double arcDist = Math.Abs(distCW);
            double arcDistCCW = Math.Abs(distCCW);

            // The shorter start-to-mid sweep is doubled, keeping its sign, to get the whole sweep;
            // this treats mid as lying halfway round the arc.
            double dist = (Math.Abs(distCW) > Math.Abs(distCCW)) ? distCCW * 2 : distCW * 2;
            // One sample per 0.2 rad, truncated, and never fewer than one: a 1.0 rad sweep gives 5
            // samples.
            int numPointsWanted = Math.Max(1, Math.Abs((int)(dist/0.2)));
            // A sweep under 0.2 rad steps by ±0.2 in the sweep's sign; otherwise the sweep is
            // split evenly. In the 1.0 rad example the samples sit at 0, 0.2, … 0.8 rad from
            // start, so the final angle itself is not emitted.
            double dRots = Math.Abs(dist) < 0.2 ? (dist < 0 ? -0.2 : 0.2) : dist / numPointsWanted;
            // Fixed sample count for each extra revolution.
            int numPointsOfArc = 31;

            var vecs = new List<Vector>();

            var startOriginBase = startNE - orbitPointNE;
            // Altitude climbs evenly across every sample of the sweep and the revolutions; for
            // example, 5 sweep samples with numRevs 1 give a divisor of 5 + 31 = 36. The first
            // sample takes the start altitude, so the last one stays one step short of the end
            // altitude.
            double altDelta = (end.Location.Alt - start.Location.Alt) / (numPointsWanted +  (numPointsOfArc * numRevs));

            for (int i = 0; i < numPointsWanted; i++)
            {
                vecs.Add(RotateVector(startOriginBase, i * dRots) + orbitPointNE);

            }
            if (numRevs > 0)
            {
                // Revolution samples rotate the end's offset from the centre, so the laps begin at
                // the end point and reuse the sweep's step size.
                var endOriginBase = endNE - orbitPointNE;
                for(int rev = 0; rev < numRevs; rev++)
                {
                    for (int x = 0; x < numPointsOfArc; x++)
                    {
                        vecs.Add(RotateVector(endOriginBase, x * dRots) + orbitPointNE);
                    }
                }
            }

            double alt = start.Location.Alt;
            foreach (Vector newLocal in vecs)
            {
                var newLoc = new Location();

                // Samples are converted back to latitude/longitude with the same start-based frame
                // used to build them.
                newLoc.LatLon = Earth.LatLonFromNorthingEasting(refrence, new Tuple<double, double>(newLocal.Y, newLocal.X));
                newLoc.Alt = alt;
                alt += altDelta;
                pointsWithAlt.Add(newLoc);
            }

            return pointsWithAlt;
        }

        /// <summary>
        /// Rotates vec about the origin by the given angle; callers pass a centre-relative offset
        /// and add the centre back afterwards.
        /// </summary>
        public static Vector RotateVector(Vector vec, double radians)
        {
            var R = new Matrix(Math.Cos(radians), -Math.Sin(radians), Math.Sin(radians), Math.Cos(radians));
            return R * vec;
        }

        /// <summary>
        /// Mutates and returns the segment's own end waypoint. It receives the ID, the contingency,
        /// the imaging flag, the revolution count, the midpoint JSON and a freshly sampled path at
        /// the default radius, serialised with Json.NET.
        /// </summary>
        public override Waypoint FormatSegmentAsWaypoint(int ID, int contingency)
        {
            end.ID = ID.ToString();
            end.Contingency = contingency.ToString();
            AddOrUpdateWaypointProperty(end, IMAGING_ENABLED, imagingEnabled);
            AddOrUpdateWaypointProperty(end, ARC_NUM_REVS, numRevs);
            AddOrUpdateWaypointProperty(end, MIDPOINT, LocationToJson(mid.Location));
            AddOrUpdateWaypointProperty(end, "Path", JsonConvert.SerializeObject(GetArcPathWithAlt()));

            return end;
        }

        /// <summary>
        /// Picks whichever direction reaches mid from start by the smaller angular distance around
        /// orbitPoint; a tie goes to counter-clockwise.
        /// </summary>
        public Rotation GetRotationDirection()
        {
            double startBearingRad = Earth.BearingDegBetween(orbitPoint, start.Location.LatLon).ToRadians();
            double midBearingRad = Earth.BearingDegBetween(orbitPoint, mid.Location.LatLon).ToRadians();
            double distCW = CalculateArcDistance(startBearingRad, midBearingRad, Rotation.Clockwise);
            double distCCW = CalculateArcDistance(startBearingRad, midBearingRad, Rotation.CounterClockwise);

            return Math.Abs(distCW) < Math.Abs(distCCW) ? Rotation.Clockwise : Rotation.CounterClockwise;
        }

        /// <summary>
        /// Projects the three points into the start-based frame, finds the centre there and
        /// converts it back to latitude/longitude.
        /// </summary>
        private LatLon GetOrbitPoint()
        {
            ZoneRouteConstraints constraints = new ZoneRouteConstraints();
            double turningRadius = constraints.VehicleMinTurningRadius;

            LatLon refrence = start.Location.LatLon;

            Tuple<double, double> point = null;

            point = Earth.NorthingEastingFromLatLon(refrence, start.Location.LatLon);
            Vector startNE = new Vector(point.Item2, point.Item1);
            point = Earth.NorthingEastingFromLatLon(refrence, mid.Location.LatLon);
            Vector midNE = new Vector(point.Item2, point.Item1);
            point = Earth.NorthingEastingFromLatLon(refrence, end.Location.LatLon);
            Vector endNE = new Vector(point.Item2, point.Item1);

            Vector orbitPointNE = GetOrbitPoint(startNE, midNE, endNE);

            return Earth.LatLonFromNorthingEasting(refrence, new Tuple<double, double>(orbitPointNE.Y, orbitPointNE.X));
        }

        /// <summary>
        /// Uses the same centre placement as GetArcPathWithAlt, but at the constraint turning
        /// radius instead of the circle radius.
        /// </summary>
        private static Vector GetOrbitPoint(Vector start, Vector mid, Vector end)
        {
            ZoneRouteConstraints constraints = new ZoneRouteConstraints();
            double turningRadius = constraints.VehicleMinTurningRadius;

            Vector orbitPointDir = ((end + start) / 2) - mid;

            orbitPointDir.Normalize();

            return mid + orbitPointDir * turningRadius;
        }

        private double GetRadius()
        {
            LatLon refrence = start.Location.LatLon;

            Tuple<double, double> point = null;

            point = Earth.NorthingEastingFromLatLon(refrence, start.Location.LatLon);
            Vector startNE = new Vector(point.Item2, point.Item1);
            point = Earth.NorthingEastingFromLatLon(refrence, mid.Location.LatLon);
            Vector midNE = new Vector(point.Item2, point.Item1);
            point = Earth.NorthingEastingFromLatLon(refrence, end.Location.LatLon);
            Vector endNE = new Vector(point.Item2, point.Item1);

            return GetRadius(startNE, midNE, endNE);
        }

        private static double GetRadius(Vector start, Vector mid, Vector end)
        {
            Tuple<Vector, double> circle = GetCircleFromThreePoints(start, mid, end);

            return circle.Item2;
        }

        /// <summary>
        /// Finds the circle through three points from the determinant form of the circle equation:
        /// A is the determinant of the points, and B, C and D combine their squared distances from
        /// the origin. For example, (0,0), (1,1) and (2,0) give A = -2, B = 4, C = 0 and D = 0,
        /// hence centre (1, 0) and radius 1.
        /// </summary>
        private static Tuple<Vector, double> GetCircleFromThreePoints(Vector pt1, Vector pt2, Vector pt3)
        {
            Vector center = new Vector(0.0, 0.0);
            double radius = 0.0;
            double A, B, C, D, E, F, G;
            A = pt1.X * (pt2.Y - pt3.Y) - pt1.Y * (pt2.X - pt3.X) + pt2.X * pt3.Y - pt3.X * pt2.Y;
            B = (Math.Pow(pt1.X, 2) + Math.Pow(pt1.Y, 2)) * (pt3.Y - pt2.Y) + (Math.Pow(pt2.X, 2) + Math.Pow(pt2.Y, 2)) * (pt1.Y - pt3.Y) + (Math.Pow(pt3.X, 2) + Math.Pow(pt3.Y, 2)) * (pt2.Y - pt1.Y);
            C = (Math.Pow(pt1.X, 2) + Math.Pow(pt1.Y, 2)) * (pt2.X - pt3.X) + (Math.Pow(pt2.X, 2) + Math.Pow(pt2.Y, 2)) * (pt3.X - pt1.X) + (Math.Pow(pt3.X, 2) + Math.Pow(pt3.Y, 2)) * (pt1.X - pt2.X);
            D = (Math.Pow(pt1.X, 2) + Math.Pow(pt1.Y, 2)) * (pt3.X * pt2.Y - pt2.X * pt3.Y) + (Math.Pow(pt2.X, 2) + Math.Pow(pt2.Y, 2)) * (pt1.X * pt3.Y - pt3.X * pt1.Y) + (Math.Pow(pt3.X, 2) + Math.Pow(pt3.Y, 2)) * (pt2.X * pt1.Y - pt1.X * pt2.Y);

            // Collinear points make A zero, so these double divisions yield infinity or NaN
            // instead of throwing.
            center.X = -B / (2 * A);
            center.Y = -C / (2 * A);

            radius = Math.Sqrt((Math.Pow(B, 2) + Math.Pow(C, 2) - 4 * A * D) / (4 * Math.Pow(A, 2)));

            return new Tuple<Vector, double>(center, radius);
        }

        #endregion

        #region Reflexive Functions

        #endregion

        #endregion
    }
}
