/*
 * Radians to degrees, called as a plain static: π gives 180.
 */
namespace com.ixberel.portable.geo
{
    public static class Radians
    {
        public static double ToDegrees(double radians)
        {
            return radians * 180.0 / System.Math.PI;
        }
    }
}
