/*
 * Degrees to radians as a double extension: 180 gives π.
 */
namespace com.ixberel.portable.geo
{
    public static class Degrees
    {
        public static double ToRadians(this double degrees)
        {
            return degrees * System.Math.PI / 180.0;
        }
    }
}
