using System;

namespace com.ixberel.portable.geo
{
    /// <summary>
    /// Conversion utilities for Longitude
    /// 
    /// The conversion depends on the latitude, so callers pass a latitude hint.
    /// </summary>
    public static class Longitude
    {
        /// <summary>
        /// Meters per degree of longitude shrinks with cos(latitude). Example: about 111319 m at 0°
        /// and 0 at ±90°.
        /// </summary>
        public static double MetersPerDegree(double atLat = 0)
        {
            var latRad = Degrees.ToRadians(atLat);
            return 111412.84 * System.Math.Cos(latRad) - 93.5 * System.Math.Cos(3 * latRad);
        }

        public static double ToMeters(double deg, double atLat = 0)
        {
            return (MetersPerDegree(atLat) * deg);
        }

        public static double FromMeters(double meters, double atLat = 0)
        {
            // Near the poles the divisor approaches 0, so the result grows without bound.
            return meters / MetersPerDegree(atLat);
        }
    }
}
