namespace com.ixberel.portable.geo
{
    /// <summary>
    /// When dealing with small distances there is little cost in approximating the Earth as flat.
    /// The calculations are much faster and somewhat simpler. This is our take on the problem.
    /// </summary>
    public static class FlatEarth
    {
        /// <summary>
        /// returns bearing in degrees clockwise from north along the line formed by point1 and point2, representing direction of travel from one to the other
        /// </summary>
        /// <param name="point1"></param>
        /// <param name="point2"></param>
        /// <returns>Wrapped degrees from 0-360.0</returns>
        public static double BearingDegBetween(LatLon point1, LatLon point2)
        {
            // Treats degree differences as planar x/y without scaling longitude by latitude, so
            // the bearing is only approximate away from the equator.
            double x = point2.Lon - point1.Lon;
            double y = point2.Lat - point1.Lat;

            // Exact zero checks handle due north/south and due east/west before the atan step.
            // Identical points return 0.
            if (x.Equals(0.0))
            {
                if (y >= 0)
                {
                    return 0;
                }
                else
                {
                    return Radians.ToDegrees(System.Math.PI);
                }
            }

            if (y.Equals(0.0))
            {
                if (x >= 0)
                {
                    return Radians.ToDegrees(0.5 * System.Math.PI);
                }
                else
                {
                    return Radians.ToDegrees(1.5 * System.Math.PI);
                }
            }

            // Atan of |y|/|x| gives the angle from the x axis in [0, pi/2]; the branches below
            // convert it into a clockwise bearing from north for each quadrant.
            var radians = System.Math.Atan(System.Math.Abs(y) / System.Math.Abs(x));

            if (y > 0)
            {
                radians = 0.5 * System.Math.PI - radians;
                if (x < 0)
                {
                    radians = 2.0 * System.Math.PI - radians;
                }
            }
            else
            {
                if (x > 0)
                {
                    radians = 0.5 * System.Math.PI + radians;
                }
                else
                {
                    radians = 1.5 * System.Math.PI - radians;
                }
            }

            return Radians.ToDegrees(radians);
        }

        public static LatLon ProjectLocationAlongBearing(LatLon start, double bearing, double meters)
        {
            // Latitude is offset by cos(angle) and longitude by sin(angle), matching the bearing
            // convention where north uses cos. Example: bearing 0 moves north.
            double polarCoordinateAngle = Degrees.ToRadians(bearing % 360);

            LatLon projected = new LatLon(
                Latitude.FromMeters(Latitude.ToMeters(start.Lat) + meters * System.Math.Cos(polarCoordinateAngle), start.Lat),
                Longitude.FromMeters(Longitude.ToMeters(start.Lon, start.Lat) + meters * System.Math.Sin(polarCoordinateAngle), start.Lat)
            );

            return projected;
        }

        public static double DistanceBetween(LatLon start, LatLon end)
        {
            // if we're in the same place..
            if (start.Lat.Equals(end.Lat))
            {
                if (start.Lon.Equals(end.Lon))
                {
                    return 0;
                }
            }

            // Latitude and longitude are converted at the mean latitude so both endpoints share
            // one meters-per-degree scale.
            var lat = (start.Lat + end.Lat) / 2;

            var lat1 = Latitude.MetersPerDegree(lat) * end.Lat;
            var lat0 = Latitude.MetersPerDegree(lat) * start.Lat;
            var dy = lat1 - lat0;

            var lon1 = Longitude.ToMeters(end.Lon, lat);
            var lon0 = Longitude.ToMeters(start.Lon, lat);
            var dx = lon1 - lon0;

            return System.Math.Sqrt(dy * dy + dx * dx);
        }
    }
}
