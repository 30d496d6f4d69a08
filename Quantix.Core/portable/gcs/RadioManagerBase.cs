/*
 * Turns a set of radio monitors into one manager: setting Run starts or stops every monitor and,
 * while running, raises each monitor's radio removal again as the manager's RadioRemovalDetected.
 * Vehicle addition and removal reach the manager's events only through the public Invoke methods,
 * which a subclass wires to the monitors in OnRunStateChanged. Starting calls the subclass hook,
 * then subscribes and starts each monitor in turn. Stopping unsubscribes and stops each monitor,
 * then calls the hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.ixberel.portable.gcs
{
    /// <summary>
    /// Holds the radio monitors, starts and stops them with the manager, and raises their events
    /// again as the manager's. Subclasses choose which monitor events they forward.
    /// </summary>
    public abstract class RadioManagerBase : IRadioManager
    {
        protected IEnumerable<IRadioMonitor> radioMonitors;

        private bool run;

        protected RadioManagerBase(IEnumerable<IRadioMonitor> radioMonitors)
        {
            // Enumerated once into a list, so every Run change and lookup walks the same monitors
            // even if the source is a lazy query.
            this.radioMonitors = radioMonitors.ToList();
        }

        public event VehicleAdditionDetectedByManager VehicleAdditionDetected;
        public event VehicleRemovalDetectedByManager VehicleRemovalDetected;
        public event RadioRemovalDetectedByManager RadioRemovalDetected;

        /// <summary>
        /// The subclass is told before the monitors start and after they stop, so it sees every
        /// event they raise while running.
        /// </summary>
        public Boolean Run
        {
            get { return run; }
            set
            {
                // A repeated value returns here, so it neither adds a second handler nor starts or
                // stops the monitors again.
                if (run == value)
                {
                    return;
                }
                run = value;
                if (value)
                {
                    OnRunStateChanged(true);
                }
                foreach (var radioMonitor in radioMonitors)
                {
                    if (value)
                    {
                        // Subscribed before the monitor starts, so a removal it reports while
                        // starting is already forwarded.
                        radioMonitor.RadioRemovalDetectedByMonitor += InvokeRadioRemovalDetectedByManager;
                    }
                    else
                    {
                        radioMonitor.RadioRemovalDetectedByMonitor -= InvokeRadioRemovalDetectedByManager;
                    }
                    radioMonitor.Run = value;
                }
                if (!value)
                {
                    OnRunStateChanged(false);
                }
            }
        }

        public void InvokeVehicleAdditionDetectedByManager(Int32 radioMonitorId, IRadio radio, String vehicleName, String jsonPayload)
        {
            VehicleAdditionDetected?.Invoke(radioMonitorId, radio, vehicleName, jsonPayload);
        }

        public void InvokeVehicleRemovalDetectedByManager(Int32 radioMonitorId, IRadio radio, String vehicleName)
        {
            VehicleRemovalDetected?.Invoke(radioMonitorId, radio, vehicleName);
        }

        public void InvokeRadioRemovalDetectedByManager(Int32 radioMonitorId, IRadio radio)
        {
            RadioRemovalDetected?.Invoke(radioMonitorId, radio);
        }

        public void OnVehicleRadioBindingRemovedDueToRadioRemoval(Int32 radioMonitorId, String vehicleName)
        {
            GetRadioMonitor(radioMonitorId)?.OnVehicleRadioBindingRemovedDueToRadioRemoval(vehicleName);
        }

        public IRadioMonitor GetRadioMonitor(Int32 radioMonitorId)
        {
            // Gives the first monitor with this id, or null when none has it. An unknown id makes
            // OnVehicleRadioBindingRemovedDueToRadioRemoval do nothing.
            return radioMonitors.FirstOrDefault(radioMonitor => radioMonitor.RadioMonitorId == radioMonitorId);
        }

        protected abstract void OnRunStateChanged(bool run);
    }
}
