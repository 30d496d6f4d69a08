/*
 * Gives a read-only GPS position and availability, with a settable desired accuracy.
 */
namespace com.ixberel.portable.application.framework
{
    public interface IHostGpsParms
    {
        bool IsGpsAvailable { get; }

        double Lat { get; }

        double Lon { get; }

        double DesiredAccuracy { get; set; }
    }
}
