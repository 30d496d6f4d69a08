/*
 * Builds the vehicle set from radio events. Run true hooks the radio manager's three events and
 * then starts it. Run false unhooks them, stops and forgets every vehicle, then stops the radio
 * manager. Vehicles live in a concurrent dictionary keyed by display name; syncLock orders Run
 * changes with additions, while removals and radio losses rely on the dictionary alone. Lookups
 * give null for unknown or null names, so the getters and setters do nothing when no such vehicle
 * exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace com.ixberel.portable.gcs
{
    /// <summary>
    /// Keeps the vehicles the radios discover, by display name: a vehicle addition makes the
    /// creator build one and starts it, a removal stops and drops it, and a radio loss unbinds the
    /// vehicles that used that radio.
    /// </summary>
    public abstract class VehicleManagerBase : IVehicleManager
    {
        protected readonly IRadioManager radioManager;
        protected readonly IVehicleCreator vehicleCreator;

        private readonly ConcurrentDictionary<string, IVehicle> vehicles = new ConcurrentDictionary<string, IVehicle>();
        private readonly object syncLock = new object();
        private bool run;

        protected VehicleManagerBase(IRadioManager radioManager, IVehicleCreator vehicleCreator)
        {
            this.radioManager = radioManager;
            this.vehicleCreator = vehicleCreator;
        }

        /// <summary>
        /// Each read makes a new sorted copy of the names, so callers can hold it while vehicles
        /// come and go.
        /// </summary>
        public IReadOnlyList<string> ListOfVehicles => vehicles.Keys.OrderBy(name => name).ToList();

        public Boolean Run
        {
            get { return run; }
            set
            {
                lock (syncLock)
                {
                    if (run == value)
                    {
                        return;
                    }
                    run = value;
                    if (value)
                    {
                        // The handlers go on before radioManager.Run starts the monitors, so
                        // vehicles reported at start-up are caught.
                        radioManager.VehicleAdditionDetected += OnVehicleAdditionDetected;
                        radioManager.VehicleRemovalDetected += OnVehicleRemovalDetected;
                        radioManager.RadioRemovalDetected += OnRadioRemovalDetected;
                    }
                    else
                    {
                        radioManager.VehicleAdditionDetected -= OnVehicleAdditionDetected;
                        radioManager.VehicleRemovalDetected -= OnVehicleRemovalDetected;
                        radioManager.RadioRemovalDetected -= OnRadioRemovalDetected;
                        foreach (var vehicle in vehicles.Values)
                        {
                            vehicle.Run = false;
                        }
                        vehicles.Clear();
                    }
                    radioManager.Run = value;
                    OnRunStateChanged(value);
                }
            }
        }

        public IVehicle GetVehicle(String displayName)
        {
            IVehicle vehicle;
            // ConcurrentDictionary throws on a null key, so a null name is answered with null
            // before the lookup.
            return displayName != null && vehicles.TryGetValue(displayName, out vehicle) ? vehicle : null;
        }

        public void SetVehicleRequestedDataModelProperties(String displayName, IReadOnlyDictionary<String, Object> keyValuePairProperties)
        {
            GetVehicle(displayName)?.UpdateRequestedDataModel(keyValuePairProperties);
        }

        public IReadOnlyDictionary<string, object> GetReceivedDataModelProperties(String displayName)
        {
            return GetVehicle(displayName)?.ReceivedDataModel;
        }

        public String GetVehicleJSON(string displayName)
        {
            return GetVehicle(displayName)?.ReceivedDataModelJson;
        }

        protected abstract void OnRunStateChanged(bool run);

        /// <summary>
        /// A name already known is not created twice.
        /// </summary>
        protected virtual void OnVehicleAdditionDetected(int radioMonitorId, IRadio radio, string vehicleName, string jsonPayload)
        {
            lock (syncLock)
            {
                // Checking run under the lock drops additions that arrive while or after Run is
                // set to false.
                if (!run || GetVehicle(vehicleName) != null)
                {
                    return;
                }
                var vehicle = vehicleCreator.CreateVehicle(jsonPayload);
                // The vehicle is stored under the DisplayName the creator took from the payload,
                // not under the event's vehicleName. If that name is already taken, TryAdd fails
                // and the new vehicle is neither kept nor started.
                if (vehicle != null && vehicles.TryAdd(vehicle.DisplayName, vehicle))
                {
                    vehicle.Run = true;
                }
            }
        }

        protected virtual void OnVehicleRemovalDetected(int radioMonitorId, IRadio radio, string vehicleName)
        {
            IVehicle vehicle;
            // An unknown name does nothing; a known vehicle is taken out before it is stopped.
            if (vehicles.TryRemove(vehicleName, out vehicle))
            {
                vehicle.Run = false;
            }
        }

        protected virtual void OnRadioRemovalDetected(int radioMonitorId, IRadio radio)
        {
            // Values is a snapshot, so vehicles added or removed during the loop do not disturb
            // it.
            foreach (var vehicle in vehicles.Values.Where(vehicle => vehicle.BoundRadios.Contains(radio)))
            {
                vehicle.ConditionallyUnbindRadio(radio);
                // The radio manager is told for each vehicle that listed the radio, whatever
                // ConditionallyUnbindRadio decided, and passes this on to the monitor with that
                // id.
                radioManager.OnVehicleRadioBindingRemovedDueToRadioRemoval(radioMonitorId, vehicle.DisplayName);
            }
        }
    }
}
