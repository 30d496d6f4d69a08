using System.Collections.Generic;
using System;
using System.Linq;

namespace com.ixberel.portable.geo
{
    public class Polyline
    {
        #region Fields
        /// <summary>
        /// Meters. Below this a difference is treated as zero to avoid dividing by a near-zero
        /// slope.
        /// </summary>
        private const double TOLERANCE = 0.01;
        #endregion

        #region Methods
        /// <summary>
        /// Returns a bounding box for the given points in N,S,E,W order
        /// </summary>
        /// <param name="polyline">Polyline points</param>
        /// <param name="inflate">An optional inflation of this boundary in meters</param>
        /// <returns></returns>
        public static Tuple<double, double, double, double> GetBoundingBox(IEnumerable<LatLon> polyline, double inflate = 0)
        {
            // Min and Max throw on an empty sequence; the input is enumerated four times.
            var north = polyline.Max(p => p.Lat);
            var south = polyline.Min(p => p.Lat);
            var east = polyline.Max(p => p.Lon);
            var west = polyline.Min(p => p.Lon);

            // The longitude inflation uses the mid latitude of the box. The box does not handle
            // routes that cross the ±180° meridian.
            return new Tuple<double, double, double, double>(
                north + Latitude.FromMeters(inflate, north),
                south - Latitude.FromMeters(inflate, south),
                east + Longitude.FromMeters(inflate, (north + south) / 2),
                west - Longitude.FromMeters(inflate, (north + south) / 2));
        }

        #region angles
        /// <summary>
        /// Normalize angle to 0° - 360°
        /// </summary>
        /// <param name="bearing"></param>
        /// <returns></returns>
        public static double NormalizeBearing(double bearing) 
        {
            // Handles bearings down to -360 only. Example: -30 becomes 330, and 370 becomes 10.
            var result = bearing;
            if (result < 0)
            {
                result += 360;
            }

            return result % 360;
        }

        public static double WrapAngle(double val)
        {
            return 180 / Math.PI * WrapAngleRad(val * Math.PI / 180);
        }

        /// <summary>
        /// Maps an angle into [-pi, pi] using a floor-based mod, so negative inputs wrap correctly.
        /// Example: 3pi/2 becomes -pi/2.
        /// </summary>
        public static double WrapAngleRad(double val)
        {
            return mod(val + Math.PI, 2 * Math.PI) - Math.PI;
        }

        public static double mod(double a, double b)
        {
            // Floor-based modulo, which keeps the sign of b, unlike C#'s %. Example: mod(-1, 360)
            // = 359.
            return (a) - (b) * Math.Floor((a) / (b));
        }
        #endregion

        public static double Distance(IReadOnlyList<IWaypoint> polyline, int startIndex, int endIndex)
        {
            var count = polyline.Count;

            double result = 0;
            // endIndex is exclusive. Example: 0 to 3 sums the legs 0→1 and 1→2. Out-of-range
            // indexes return 0.
            if (count >= 2 && startIndex <= count - 2 && startIndex >= 0 && endIndex >= 0 && endIndex <= count)
            {
                var current = polyline[startIndex];
                for (var i = startIndex + 1; i < endIndex; i++)
                {
                    var segment = polyline[i];
                    result += Earth.DistanceBetween(current.Location.LatLon, segment.Location.LatLon);
                    current = segment;
                }
            }

            return result;
        }

        /// <summary>
        /// math from here: http://www.had2know.com/academics/distance-perpendicular-lines-2d-3d-line-equation-cartesian.html
        /// </summary>
        /// <param name="line1Point1"></param>
        /// <param name="line1Point2"></param>
        /// <param name="line2Point1"></param>
        /// <returns></returns>
        public static double PerpendicularDistanceBetweenParallelLines(IWaypoint line1Point1, IWaypoint line1Point2, IWaypoint line2Point1)
        {
            // we'll go with it
            var lat = (line1Point1.Location.Lat + line1Point2.Location.Lat + line2Point1.Location.Lat) / 3;

            // pts and line1 offsets and grads

            // use the first exit point as the origin,substract from other 2 points to get offsets in meters
            var y0 = Latitude.ToMeters(line2Point1.Location.Lat);
            // Every point is converted with one shared mean latitude so their east offsets are
            // comparable.
            var x0 = Longitude.ToMeters(line2Point1.Location.Lon, lat);

            var y1 = Latitude.ToMeters(line1Point2.Location.Lat) - y0;
            var x1 = Longitude.ToMeters(line1Point2.Location.Lon, lat) - x0;

            var y2 = Latitude.ToMeters(line1Point1.Location.Lat) - y0;
            var x2 = Longitude.ToMeters(line1Point1.Location.Lon, lat) - x0 - x1;  // need the line 2 x at the same y

            // slope difference
            var dy = y2 - y1;

            // line1's slope
            var m = dy / x2;

            double d = 0;
            if (Math.Abs(x2) < TOLERANCE)
            {
                // Vertical case: the offset in x is taken as the distance.
                d = Math.Abs(x1);
            }
            else if (Math.Abs(dy) < TOLERANCE)
            {
                d = Math.Abs(y1);
            }
            else 
            {
            // line 2's intercept
                var B = y1 - m * x1;
                // Distance from the origin (line2Point1) to the line y = m·x + B through the
                // offset point.
                d = Math.Abs((0 - B) / Math.Sqrt(m * m + 1));
            }

            return d;
        }

        /// <summary>
        /// Pass in the location of a circle center, the location(lat/lon) of a point to other from that circle, and the circle's radius
        /// </summary>
        /// <param name="center"></param>
        /// <param name="point"></param>
        /// <param name="radius"></param>
        /// <returns></returns>
        public static Tuple<LatLon, LatLon> GetPointToCircleTangents(LatLon center, LatLon point, double radius)
        {
            // if the point is inside the circle there are no tangents, we should return nulls
            if (Earth.DistanceBetween(center, point) <= radius)
            {
                // Callers must check for null when the point is on or inside the circle.
                return null;
            }

            var ne = Earth.NorthingEastingFromLatLon(center, point);
            var n = ne.Item1;
            var e = ne.Item2;

            var r2 = radius * radius;
            var n2 = n * n;
            var e2 = e * e;
            var e2n2 = e2 + n2;
            // Tangent length squared from point to circle is n²+e²−r²; the guard above keeps this
            // non-negative.
            var sqrt = Math.Sqrt(e2n2 - r2);

            var radXe = radius * e;
            var radXn = radius * n;

            var N1 = (r2 * e + radXn * sqrt) / e2n2;
            var E1 = (r2 * n - radXe * sqrt) / e2n2;
            var N2 = (r2 * e - radXn * sqrt) / e2n2;
            var E2 = (r2 * n + radXe * sqrt) / e2n2;

            // Arguments are passed as (E, N) in slots that LatLonFromNorthingEasting reads as
            // (north, east); the formulas above are written to match this order.
            var result0 = Earth.LatLonFromNorthingEasting(center, new Tuple<double, double>(E1, N1));
            var result1 = Earth.LatLonFromNorthingEasting(center, new Tuple<double, double>(E2, N2));
            return new Tuple<LatLon, LatLon>(result0, result1);
        }

        /// <summary>
        /// pass in the tuple of entry and exit tangents, the location of the point to find the exit and entry turn direction from
        /// this is trig - A lot of trig, that's why it's complicated 
        /// </summary>
        /// <param name="tangents"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        public static Tuple<Rotation, Rotation> GetCircleTangentsRotation(Tuple<LatLon, LatLon> tangents, LatLon point)
        {
            // Bearings from point to each tangent point; the second rotation returned is always
            // the opposite of the first.
            var exitToEntryBearing = Earth.BearingDegBetween(point, tangents.Item1);
            var exitToExitBearing = Earth.BearingDegBetween(point, tangents.Item2);

            var rotation1 = GetRotation(exitToExitBearing, exitToEntryBearing);
            return new Tuple<Rotation, Rotation>(
                rotation1, 
                rotation1 == Rotation.CW ? Rotation.CCW : Rotation.CW);
        }

        public static Rotation GetRotation(double bearingExitToEntry, double bearingExit)
        {
            // A difference of 180 or more after normalizing counts as clockwise, otherwise
            // counterclockwise.
            return NormalizeBearing(bearingExit - bearingExitToEntry) >= 180 ? Rotation.CW : Rotation.CCW;
        }

        public static Rotation GetRotation(LatLon exitEnd, LatLon exitStart, LatLon entry)
        {
            // The first argument to GetRotation is the bearing of the exit leg; the second is the
            // bearing from exitEnd to entry.
            var bearingExitToEntry = Earth.BearingDegBetween(exitStart, exitEnd);
            return GetRotation(Earth.BearingDegBetween(exitEnd, entry), bearingExitToEntry);
        }

        /// <summary>
        /// Pass in 2 points you'd like to put a circle through, in order, and a radius.
        /// This calculates the 2 possible circles and their locations. We select the one
        /// whose locaiton's distance from the third point is closer to the specified radius.
        /// 
        /// I'm doing this because I debugged it and this is the only way ....
        /// 
        /// The middle way only worked from triangles formed by the start end end locations of
        /// these 3 points and I couldn't generalize it. We keep point 1 and 2 of the new circle
        /// in the same sticks as point1 and 2 of the original paramters.
        /// 
        /// My math here is probably faulty, given a 1 meter offset from the radius my after the fact
        /// calculations beat it by 30+ meters .... but it may never matter.
        /// </summary>
        /// <param name="point1"></param>
        /// <param name="point2"></param>
        /// <param name="point3"></param>
        /// <param name="r"></param>
        /// <returns></returns>
        public static LatLon GetArcCenter(LatLon point1, LatLon point2, LatLon point3, double r)
        {
            // Planar meters relative to point1, all at one mean latitude hint.
            var lat = (point1.Lat + point2.Lat) / 2;

            // u is offsets of points 1-3 from point 1 in meters, in vector notation
            var y0 = Latitude.ToMeters(point1.Lat);
            var x0 = Longitude.ToMeters(point1.Lon, lat);

            var y1 = Latitude.ToMeters(point2.Lat) - y0;
            var x1 = Longitude.ToMeters(point2.Lon, lat) - x0;

            var y2 = Latitude.ToMeters(point3.Lat) - y0;
            var x2 = Longitude.ToMeters(point3.Lon, lat) - x0;

            var d = Math.Sqrt(x1 * x1 + y1 * y1);

            var hx = x1 / 2;
            var hy = y1 / 2;

            var r2 = r * r;
            var h2 = d / 2 * d / 2;
            double H1 = 0;
            // When the chord is longer than 2r, H1 stays 0 and the center is the chord midpoint.
            if (r2 > h2)
            {
                H1 = Math.Sqrt(r2 - h2);
            }
                
            // The two candidate centers sit on either side of the chord midpoint, offset along the
            // chord's perpendicular. Coincident point1 and point2 give d = 0 and NaN here.
            var c0x = hx + H1 * -y1 / d;
            var c0y = hy + H1 * x1 / d;

            var c1x = hx - H1 * -y1 / d;
            var c1y = hy - H1 * x1 / d;

            Math.Sqrt(c0x * c0x + c0y * c0y); 
            Math.Sqrt(c1x * c1x + c1y * c1y); // We should get == r

            var p0off = Math.Sqrt((y2 - c0y) * (y2 - c0y) + (x2 - c0x) * (x2 - c0x));
            var p1off = Math.Sqrt((y2 - c1y) * (y2 - c1y) + (x2 - c1x) * (x2 - c1x));

            var off = Math.Abs(p0off - r);

            // Picks the candidate whose distance to point3 is closer to r; on a tie, c1 wins.
            if (Math.Abs(p1off - r) > off)
                return new LatLon(Latitude.FromMeters(c0y + y0, lat), Longitude.FromMeters(c0x + x0, lat));
            else
                return new LatLon(Latitude.FromMeters(c1y + y0, lat), Longitude.FromMeters(c1x + x0, lat));
        }

        /// <summary>
        /// Pass in the arc center, the start and end bearing of the arc, and the rotation of the arc around the center.
        /// rotation is a flag as obtuse angles confuse clockwise vs counterclockwise at this point.
        /// </summary>
        /// <param name="radius"></param>
        /// <param name="generator"></param>
        /// <param name="orbitPoint"></param>
        /// <param name="startBearing"></param>
        /// <param name="endBearing"></param>
        /// <param name="rotation"></param>
        /// <param name="arcPointsModulus"></param>
        /// <param name="maxArcPointRadialSeparation"></param>
        /// <param name="addRevs"></param>
        /// <returns></returns>
        public static IReadOnlyList<IWaypoint> CreateArc(double radius, IFlightPlanGenerator generator, LatLon orbitPoint, double startBearing, double endBearing, Rotation rotation, int arcPointsModulus = 3, int maxArcPointRadialSeparation = 15, int addRevs = 0)
        {
            // Sweep in degrees from start to end in the given direction. Example: CW from 350 to
            // 10 gives 20; CCW from 10 to 350 gives 20.
            double totalDegrees = 0;
            if (rotation == Rotation.CCW)
            {
                if (endBearing < startBearing)
                {
                    totalDegrees = startBearing - endBearing;
                }
                else
                {
                    totalDegrees = 360 - (endBearing - startBearing);
                }
            }
            else
            {
                if (endBearing > startBearing)
                {
                    totalDegrees = endBearing - startBearing;
                }
                else
                {
                    totalDegrees = 360 - (startBearing - endBearing);
                }
            }

            // The % makes equal start and end bearings a zero sweep, not a full circle; the helper
            // then raises it to a minimum.
            totalDegrees = totalDegrees % 360;
            var addRevDegrees = 360;

            var sign = (rotation == Rotation.CCW ? -1 : 1);

            // determine the number of arc points as follows:
            // 1)specify the maximum angle between arc points (15 degrees by default)
            // 2)ensure that arc point count is odd and a multiple of the arc points modulus
            var arcTrack = CreateArc(orbitPoint, startBearing, totalDegrees, arcPointsModulus, maxArcPointRadialSeparation, radius, sign, generator);
            
            generator.OnRoutePlanTurnSegment(arcTrack);

            if (addRevs > 0) 
            {
                var addTrack = CreateArc(orbitPoint, endBearing, addRevs * addRevDegrees, arcPointsModulus, maxArcPointRadialSeparation, radius, sign, generator);

                // The extra revolutions start at endBearing. Their last point and the main arc's
                // last point are reported as separate events.
                generator.OnRoutePlanTurnSegmentEnd(addTrack[addTrack.Count - 1]);
                generator.OnRoutePlanTurnSegment(arcTrack[arcTrack.Count - 1]);
                
                arcTrack.AddRange(addTrack);
            }

            return arcTrack;
        }

        private static List<IWaypoint> CreateArc(LatLon orbitPoint, double startBearing, double totalDegrees, double arcPointsModulus, double maxArcPointRadialSeparation, double radius, int sign, IFlightPlanGenerator generator)
        {
            // ensure there are at least two arc points!
            totalDegrees = Math.Max(totalDegrees, (360 / (2 * Math.PI * radius)));

            var arcTrack = new List<IWaypoint>();

            // Ceiling of sweep/maxSeparation, at least the modulus. Example: 90° at 15° gives 6
            // segments.
            var segments = Math.Round(Math.Max(arcPointsModulus, (totalDegrees + maxArcPointRadialSeparation - 1) / maxArcPointRadialSeparation));
            // Rounds up to a multiple of the modulus, then to an odd count. Example: 6 with
            // modulus 3 stays 6, then becomes 7 points.
            segments = Math.Round(Math.Truncate((segments + arcPointsModulus - 1) / arcPointsModulus) * arcPointsModulus);
            if ((int)segments % 2 == 0)
            {
                segments++;
            }

            // The point count is at least 3, so segments − 1 is never 0.
            var segmentDegrees = totalDegrees / (segments - 1);

            var accumulatedDegrees = 0.0;

            for (var i = 0; i < segments; ++i)
            {
                var point = new Waypoint(
                    Earth.ProjectLocationAlongBearing(orbitPoint, NormalizeBearing(startBearing + (sign * (segmentDegrees * i))), radius),
                    "",
                    "");

                if(i > 0)
                {
                    accumulatedDegrees += segmentDegrees;
                }

                generator.OnRoutePlanTurnSegment(point);
                arcTrack.Add(point);
            }

            // Diagnostic log only when the generated sweep exceeds the requested sweep by more
            // than a degree.
            if (accumulatedDegrees - totalDegrees > 1)
            {
                Logger.Instance.LogMessage("PolyLine.CreateArc() - total: " + totalDegrees + " generated: " + accumulatedDegrees);
            }

            return arcTrack;
        }

        #endregion
    }
}
