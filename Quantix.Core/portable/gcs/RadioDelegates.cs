/*
 * Handler signatures for radio removal, vehicle addition and vehicle removal, each paired as
 * monitor and manager forms with matching parameters.
 */
using System;

namespace com.ixberel.portable.gcs
{
    /// <summary>
    /// Each leads with the monitor id, which GetRadioMonitor on the manager resolves.
    /// </summary>
    public delegate void RadioRemovalDetectedByManager(Int32 radioMonitorId, IRadio radio);
    public delegate void RadioRemovalDetectedByMonitor(Int32 radioMonitorId, IRadio radio);
    public delegate void VehicleAdditionDetectedByManager(Int32 radioMonitorId, IRadio radio, String vehicleName, String jsonPayload);
    public delegate void VehicleAdditionDetectedByMonitor(Int32 radioMonitorId, IRadio radio, String vehicleName, String jsonPayload);
    public delegate void VehicleRemovalDetectedByManager(Int32 radioMonitorId, IRadio radio, String vehicleName);
    public delegate void VehicleRemovalDetectedByMonitor(Int32 radioMonitorId, IRadio radio, String vehicleName);
}
