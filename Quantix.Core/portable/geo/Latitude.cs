namespace com.ixberel.portable.geo
{
    /// <summary>
    /// Conversion utilities for Latitude. See Longitude.cs for more info.
    /// 
    /// In this class I have chosen to return more than really useful precision.
    /// We should probably use method variants that return reasonable and less
    /// reasonable refinements for decisions on when to use the more complex 
    /// calculations.
    /// </summary>
    public static class Latitude
    {
        /// <summary>
        /// Meters per degree of latitude as a cosine series. Example: about 110574 m at the equator
        /// and 111694 m at the poles.
        /// </summary>
        public static double MetersPerDegree(double atLat = 0)
        {
            var latRad = Degrees.ToRadians(atLat);
            return 111132.92 - 559.82 * System.Math.Cos(2 * latRad) + 1.175 * System.Math.Cos(4 * latRad);
        }

        public static double ToMeters(double deg)
        {
            // Scales by the meters-per-degree at deg itself, not at 0, so this is not a linear
            // distance from the equator, and FromMeters with a different hint does not invert it
            // exactly.
            return (MetersPerDegree(deg) * deg);
        }

        public static double FromMeters(double meters, double latHint = 0)
        {
            return meters / MetersPerDegree(latHint);
        }
    }
}
