using System;
using System.Collections.Generic;

using com.ixberel.portable;
using com.ixberel.portable.gcs;
using com.ixberel.portable.XBee;
using System.Collections.ObjectModel;

// Implements IRadioManager which serves as a wrapper for Vehicles and its IRadioMonitor dependants by abstracting direct
// dealings with the Radio to the owning RadioMonitor. IRadioManager is meant to provide an interface to RadioMonitors
// and Radios that enable controlling communications (power, reads, writes, and action triggers upon events such as disconnect/connect)

namespace com.ixberel.pgcs.Quantix
{
    /// <summary>
    /// Wraps the single BoomRadioMonitor found among the monitors passed in. It adds channel-mask
    /// access and forwards vehicle add and remove events to the manager's events.
    /// </summary>
    public class BoomRadioManager : RadioManagerBase
    {
        // Private fields
        private readonly BoomRadioMonitor boomRadioMonitor;

        private ICollection<string> boomRadioMonitorDetectedVehicles;

        public BoomRadioManager(IEnumerable<IRadioMonitor> radioMonitors)
            : base(radioMonitors)
        {
            foreach (var radioMonitor in this.radioMonitors)
            {
                // This is an exact type match, so a subclass of BoomRadioMonitor would not be
                // picked up. If several match, the last one wins.
                if (radioMonitor.GetType() == typeof(BoomRadioMonitor))
                {
                    this.boomRadioMonitor = (BoomRadioMonitor)radioMonitor;
                }
            }

            boomRadioMonitorDetectedVehicles = new Collection<string>();
        }

        // Public methods
        public IRadio GetRadio(int radioMonitorId, int radioId)
        {
            // This throws NullReferenceException when no BoomRadioMonitor was supplied, because
            // there is no null check here, unlike the methods below.
            if (radioMonitorId == this.boomRadioMonitor.RadioMonitorId)
            {
                return this.boomRadioMonitor.GetRadio(radioId);
            }

            return null;
        }

        // Protected methods

        protected override void OnRunStateChanged(bool run)
        {
            // Handlers are attached only while running and are removed on stop. Two starts in a
            // row without a stop would attach them twice.
            if (run)
            {
                this.boomRadioMonitor.VehicleAdditionDetected += OnVehicleAdditionDetected;
                this.boomRadioMonitor.VehicleRemovalDetected += OnVehicleRemovalDetected;
            }
            else
            {
                this.boomRadioMonitor.VehicleAdditionDetected -= OnVehicleAdditionDetected;
                this.boomRadioMonitor.VehicleRemovalDetected -= OnVehicleRemovalDetected;
            }
        }

        public bool SetCountryChannelMask(String channelMask)
        {
            bool result = false;

            if (this.boomRadioMonitor != null && !String.IsNullOrEmpty(channelMask))
            {
                result = this.boomRadioMonitor.SetCountryChannelMask(channelMask);
            }

            return result;
        }

        public int GetRadioCount()
        {
            int radioCount = 0;
            
            if (this.boomRadioMonitor != null)
            {
                radioCount = this.boomRadioMonitor.GetXBeeRadios().Count;
            }

            return radioCount;
        }

        public String GetCountryChannelMask()
        {
            if (this.boomRadioMonitor != null)
            {
                return this.boomRadioMonitor.GetCountryChannelMask();
            }
            // Return default all Channels supported
            return "000000FFFFF7C000";
        }

        // Event handler methods

        protected void OnVehicleAdditionDetected(int radioMonitorId, IRadio radio, string vehicleName, string jsonPayload)
        {
            if (this.boomRadioMonitor != null)
            {
                // Logging this here calls through to the monitor's stored configuration.
                Logger.Instance.LogMessage("OnVehicleAdditionDetected: Radio using ChannelMask: " + GetCountryChannelMask());
            }

            // Pass the event along to IRadioManager's event handler
            InvokeVehicleAdditionDetectedByManager(radioMonitorId, radio, vehicleName, jsonPayload);
        }

        protected void OnVehicleRemovalDetected(int radioMonitorId, IRadio radio, string vehicleName)
        {
            // Pass the event along to IRadioManager's event handler

            InvokeVehicleRemovalDetectedByManager(radioMonitorId, radio, vehicleName);
        }
    }
}
