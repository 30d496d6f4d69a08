namespace com.ixberel.portable.geo
{
    public static class Earth
    {
        /// <summary>
        /// Mean Earth radius in meters, used by every round-earth calculation in this class.
        /// </summary>
        public const double EARTH_RADIUS_METERS = 6.3728e6;

        /// <summary>
        /// returns bearing in degrees clockwise from north along the line formed by point1 and point2, representing direction of travel from one to the other
        /// </summary>
        /// <param name="point1"></param>
        /// <param name="point2"></param>
        /// <returns>Wrapped degrees from 0-360.0</returns>
        public static double BearingDegBetween(LatLon point1, LatLon point2)
        {
            return Radians.ToDegrees(
                BearingRadBetween2Points(
                    Degrees.ToRadians(point1.Lat),
                    Degrees.ToRadians(point1.Lon),
                    Degrees.ToRadians(point2.Lat),
                    Degrees.ToRadians(point2.Lon)
                )
            );
        }

        /// <summary>
        /// returns bearing in rads clockwise from north along the line formed by point1 and point2, representing direction of travel from one to the other
        /// </summary>
        /// <param name="lat1"></param>
        /// <param name="lon1"></param>
        /// <param name="lat2"></param>
        /// <param name="lon2"></param>
        /// <returns>Wrapped radians from 0-2pi</returns>
        public static double BearingRadBetween2Points(double lat1, double lon1, double lat2, double lon2)
        {
            double dLon = lon2 - lon1;
            double y = System.Math.Sin(dLon) * System.Math.Cos(lat2);
            double x = System.Math.Cos(lat1) * System.Math.Sin(lat2) - System.Math.Sin(lat1) * System.Math.Cos(lat2) * System.Math.Cos(dLon);
            // Atan2 returns a value in (-pi, pi], so the % is a no-op. The negative branch maps
            // the result onto [0, 2pi). Example: -pi/2 becomes 3pi/2, which is west.
            double bearing = System.Math.Atan2(y, x) % (2 * System.Math.PI);

            if (bearing < 0)
            {
                bearing += 2 * System.Math.PI;
            }

            return bearing;
        }

        public static LatLon ProjectLocationAlongBearing(LatLon start, double bearing, double distance)
        {
            var lat1 = Degrees.ToRadians(start.Lat);
            var lon1 = Degrees.ToRadians(start.Lon);
            var brng = Degrees.ToRadians(bearing);
            // Angular distance in radians. Example: 6372.8 km gives d = 1 rad.
            var d = distance / EARTH_RADIUS_METERS;

            var lat2 = System.Math.Asin(System.Math.Sin(lat1) * System.Math.Cos(d) + System.Math.Cos(lat1) * System.Math.Sin(d) * System.Math.Cos(brng));
            var lon2 = lon1 + System.Math.Atan2(System.Math.Sin(brng) * System.Math.Sin(d) * System.Math.Cos(lat1), System.Math.Cos(d) - System.Math.Sin(lat1) * System.Math.Sin(lat2));

            return new LatLon(Radians.ToDegrees(lat2), Radians.ToDegrees(lon2));
        }

        public static double DistanceBetween(LatLon start, LatLon end)
        {
            var lat = Degrees.ToRadians(end.Lat - start.Lat);
            var lon = Degrees.ToRadians(end.Lon - start.Lon);

            var sinLatOver2 = System.Math.Sin(lat / 2);
            var sinLonOver2 = System.Math.Sin(lon / 2);

            // Haversine term a lies in [0,1]; rounding can push it slightly past 1, which makes
            // Sqrt(1 - a) NaN.
            var a = sinLatOver2 * sinLatOver2 + System.Math.Cos(Degrees.ToRadians(start.Lat))
                * System.Math.Cos(Degrees.ToRadians(end.Lat)) * sinLonOver2 * sinLonOver2;

            // using a = sin²(Δφ/2) + cos(φ1).cos(φ2).sin²(Δλ/2), and haversine formula, c = 2.atan2(√a, √(1−a))

            // atan2 handles the possibility that a=1
            var c = 2 * System.Math.Atan2(System.Math.Sqrt(a), System.Math.Sqrt(1 - a));
            return EARTH_RADIUS_METERS * c;
        }

        /// <summary>
        /// Convert a lat/lon representation of a point relative to another point to north-easting
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public static System.Tuple<double, double> NorthingEastingFromLatLon(LatLon start, LatLon end)
        {
            double distance = DistanceBetween(start, end);
            double bearingRad = BearingRadBetween2Points(
                Degrees.ToRadians(start.Lat), 
                Degrees.ToRadians(start.Lon),
                Degrees.ToRadians(end.Lat),
                Degrees.ToRadians(end.Lon)
            );

            // Polar to cartesian with bearing measured from north: cos gives the north component,
            // sin gives the east component. Example: 100 m at 90° gives (0, 100).
            var n = distance * System.Math.Cos(bearingRad);
            var e = distance * System.Math.Sin(bearingRad);

            return new System.Tuple<double, double>(n, e);
        }

        /// <summary>
        /// convert a N-E renditions of a point back into a lat/lon relative to another point
        /// </summary>
        /// <param name="start"></param>
        /// <param name="ne"></param>
        /// <returns></returns>
        public static LatLon LatLonFromNorthingEasting(LatLon start, System.Tuple<double, double> ne)
        {
            // Expects Item1 = northing and Item2 = easting, matching the order
            // NorthingEastingFromLatLon returns.
            double distance = System.Math.Sqrt(ne.Item1 * ne.Item1 + ne.Item2 * ne.Item2);
            double bearingRad = System.Math.Atan2(ne.Item2, ne.Item1);
            return ProjectLocationAlongBearing(start, Radians.ToDegrees(bearingRad), distance);
        }
    }
}
