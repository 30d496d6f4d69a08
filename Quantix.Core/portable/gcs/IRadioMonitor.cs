using System;

namespace com.ixberel.portable.gcs
{
    /// <summary>
    /// Represents a radio monitor that discovers vehicles on a radio.
    /// This radio monitor is associated with a single IRadio and a single vehicle.
    /// </summary>
    public interface IRadioMonitor
    {
        /// <summary>
        /// Triggered when a vehicle introduction is detected by the monitor.
        /// </summary>
        /// <param name="radioMonitorId">The monitor id of the monitor issuing this event.</param>
        /// <param name="radio">Radio on which this vehicle was introduced.</param>
        /// <param name="vehicleName">Discovered vehicle name.</param>
        /// <param name="jsonPayload">Payload transmitted by the vehicle for creation.</param>
        event VehicleAdditionDetectedByMonitor VehicleAdditionDetected;

        /// <summary>
        /// Triggered when a vehicle removal is detected by the monitor.
        /// </summary>
        /// <param name="radioMonitorId">The monitor id of the monitor issuing this event.</param>
        /// <param name="radio">Radio on which this vehicle removal was detected.</param>
        /// <param name="vehicleName">Name of the vehicle that was removed.</param>
        event VehicleRemovalDetectedByMonitor VehicleRemovalDetected;

        /// <summary>
        /// Triggered when a radio loss is detected by any of the monitor.
        /// </summary>
        /// <param name="radioMonitorId">The monitor id of the monitor issuing this event.</param>
        /// <param name="radio">Identity of the radio that was lost.</param>
        event RadioRemovalDetectedByMonitor RadioRemovalDetectedByMonitor;

        /// <summary>
        /// Starts or stops discovery on this monitor's radio.
        /// </summary>
        Boolean Run { get; set; }
        /// <summary>
        /// The id passed as the first argument of every event this monitor raises.
        /// </summary>
        Int32 RadioMonitorId { get; }

        /// <summary>
        /// The monitor supplies its own id, so callers pass only the radio.
        /// </summary>
        void InvokeRadioRemovalDetectedByMonitor(IRadio radio);
        void InvokeVehicleRemovalDetectedByMonitor(Int32 radioMonitorId, IRadio radio, String vehicleName);
        void InvokeVehicleAdditionDetectedByMonitor(Int32 radioMonitorId, IRadio radio, String vehicleName, String jsonPayload);
        /// <summary>
        /// Follows a radio removal; unlike the manager method, no monitor id is needed because it
        /// names this monitor.
        /// </summary>
        void OnVehicleRadioBindingRemovedDueToRadioRemoval(String vehicleName);
    }
}
