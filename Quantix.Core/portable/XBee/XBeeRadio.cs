using com.ixberel.portable.gcs;
using Kveer.XBeeApi;

namespace com.ixberel.portable.XBee
{
    public interface IXBeeRadio : IRadio
    {
        XBeeDevice Device { get; }

        /// <summary>
        /// The vehicle this station is bound to through the radio, if any.
        /// </summary>
        IVehicle BoundVehicle { get; set; }
    }

    /// <summary>
    /// A local XBee radio; its id is the device's.
    /// </summary>
    public class XBeeRadio : IXBeeRadio
    {
        public XBeeRadio(XBeeDevice device)
        {
            Device = device;
        }

        public XBeeDevice Device { get; }

        public IVehicle BoundVehicle { get; set; }

        public int UniqueId => Device.DeviceId;

        public bool IsReady => Device.IsOpen;

        /// <summary>
        /// Stopping closes the radio; a closed radio is not opened again.
        /// </summary>
        public bool Run
        {
            get { return Device.IsOpen; }
            set
            {
                if (!value && Device.IsOpen)
                {
                    Device.Close();
                }
            }
        }
    }
}
