/*
 * Gives read-only gyro x, y, z and bearing values as floats.
 */
namespace com.ixberel.portable.application.framework
{
    public interface IHostGyroParms
    {
        float X { get; }

        float Y { get; }

        float Z { get; }

        float Bearing { get; }
    }
}
