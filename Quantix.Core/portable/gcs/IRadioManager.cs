using System;
using System.Linq;

namespace com.ixberel.portable.gcs
{
    /// <summary>
    /// Represents a container of available radios. This interface exposes various
    /// events related to radio addition and removal.
    /// </summary>
    /// 
    public interface IRadioManager
    {
        /// <summary>
        /// Triggered when a vehicle introduction is detected by any of the monitors.
        /// </summary>
        /// <param name="radioMonitorId">The monitor id of the monitor that generated the event.</param>
        /// <param name="radio">Radio on which this vehicle was introduced.</param>
        /// <param name="vehicleName">Discovered vehicle name.</param>
        /// <param name="jsonPayload">Payload transmitted by the vehicle for creation.</param>
        event VehicleAdditionDetectedByManager VehicleAdditionDetected;
        
        /// <summary>
        /// Triggered when a vehicle removal is detected by any of the monitors.
        /// </summary>
        /// <param name="radioMonitorId">The monitor id of the monitor that generated the event.</param>
        /// <param name="radio">Radio from which this vehicle was removed.</param>
        /// <param name="vehicleName">Name of the vehicle that was removed.</param>
        event VehicleRemovalDetectedByManager VehicleRemovalDetected;

        /// <summary>
        /// Triggered when a radio loss is detected by any of the monitor.
        /// </summary>
        /// <param name="radioMonitorId">The monitor id of the monitor that generated the event.</param>
        /// <param name="radio">Identity of the radio that was lost.</param>
        event RadioRemovalDetectedByManager RadioRemovalDetected;

        /// <summary>
        /// Starts or stops all monitors held by this manager.
        /// </summary>
        Boolean Run { get; set; }

        /// <summary>
        /// These let a monitor's event be raised again through the manager, keeping the monitor id
        /// so listeners know which monitor reported it.
        /// </summary>
        void InvokeVehicleAdditionDetectedByManager(Int32 radioMonitorId, IRadio radio, String vehicleName, String jsonPayload);
        void InvokeVehicleRemovalDetectedByManager(Int32 radioMonitorId, IRadio radio, String vehicleName);
        void InvokeRadioRemovalDetectedByManager(Int32 radioMonitorId, IRadio radio);
        /// <summary>
        /// Called after a radio loss, once per vehicle that was bound to it, so the owning monitor
        /// can drop that binding.
        /// </summary>
        void OnVehicleRadioBindingRemovedDueToRadioRemoval(Int32 radioMonitorId, String vehicleName);
        /// <summary>
        /// Looks up the monitor behind the id carried in each event.
        /// </summary>
        IRadioMonitor GetRadioMonitor(Int32 radioMonitorId);
    }
}
