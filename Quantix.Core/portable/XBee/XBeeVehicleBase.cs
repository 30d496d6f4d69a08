/*
 * Keeps two concurrent property maps for a vehicle reached by radio: one holds what the vehicle
 * reports, the other what callers ask of it. Each requested change is stored, then handed to the
 * subclass through OnRequestedDataModelParameterChange, which decides what to transmit. Subclasses
 * send with SendMessageToVehicle, whose background task counts deliveries into the received map
 * under "messages_sent". Radio binding and Run changes call overridable hooks only when the state
 * really changes. Readers get copies of the maps and the radio list, so they can enumerate while
 * other threads write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.ixberel.portable.gcs;
using Kveer.XBeeApi;
using Kveer.XBeeApi.Models;
using Kveer.XBeeApi.Packet.Common;
using Newtonsoft.Json;

namespace com.ixberel.portable.XBee
{
    /// <summary>
    /// A vehicle reached through an XBee radio: the data model it reports (received), the values
    /// requested of it, its radio bindings, and sending packets to it with retries.
    /// </summary>
    public abstract class XBeeVehicleBase : IVehicle
    {
        /// <summary>
        /// Shared by every instance; Interlocked.Increment gives ids 1, 2, 3 in construction order,
        /// even when vehicles are built on several threads at once.
        /// </summary>
        private static int lastUniqueId;

        protected IXBeeRadio xBeeRadio;
        protected RemoteXBeeDevice remoteXBeeDevice;
        /// <summary>
        /// Concurrent because the send task writes "messages_sent" here while other threads update
        /// or copy the map.
        /// </summary>
        protected ConcurrentDictionary<string, object> receivedDataModel = new ConcurrentDictionary<string, object>();
        protected ConcurrentDictionary<string, object> requestedDataModel = new ConcurrentDictionary<string, object>();
        protected long messagesReceived;

        /// <summary>
        /// Guarded by locking the list itself; each radio appears at most once.
        /// </summary>
        private readonly List<IRadio> boundRadios = new List<IRadio>();
        private long messagesSent;
        private bool run;

        protected XBeeVehicleBase(IXBeeRadio xBeeRadio, XBee64BitAddress remoteAddress64, XBee16BitAddress remoteAddress16)
        {
            this.xBeeRadio = xBeeRadio;
            // Needs a non-null radio, since its Device is read here.
            remoteXBeeDevice = new RemoteXBeeDevice(xBeeRadio.Device, remoteAddress64, remoteAddress16);
            UniqueId = Interlocked.Increment(ref lastUniqueId);
            // Default name is the 64-bit address text; subclasses may replace it through the
            // protected setter.
            DisplayName = remoteAddress64.ToString();
        }

        public event VehicleEvent vehicleEvent;

        public IXBeeRadio XBeeRadio => xBeeRadio;

        public int UniqueId { get; }

        public string DisplayName { get; protected set; }

        public Boolean Run
        {
            get { return run; }
            set
            {
                // Setting the same value again does nothing, so the hook runs once per real
                // change.
                if (run != value)
                {
                    run = value;
                    OnRunStateChanged(value);
                }
            }
        }

        /// <summary>
        /// A snapshot: later updates do not appear in the returned dictionary.
        /// </summary>
        public IReadOnlyDictionary<string, object> ReceivedDataModel => new Dictionary<string, object>(receivedDataModel);

        public String ReceivedDataModelJson => JsonConvert.SerializeObject(ReceivedDataModel);

        public IReadOnlyList<IRadio> BoundRadios
        {
            get
            {
                lock (boundRadios)
                {
                    // The copy is taken under the lock, so the caller may iterate it while radios
                    // are bound or unbound.
                    return boundRadios.ToList();
                }
            }
        }

        public void InvokeVehicleEvent(IReadOnlyDictionary<string, object> properties)
        {
            vehicleEvent?.Invoke(properties);
        }

        public void UpdateRequestedDataModel(IReadOnlyDictionary<string, object> listOfProperties)
        {
            foreach (var pair in listOfProperties)
            {
                // Stored before the hook runs, so an override reading
                // GetRequestedDataModelProperty already sees the new value.
                requestedDataModel[pair.Key] = pair.Value;
                OnRequestedDataModelParameterChange(pair);
            }
        }

        public void UpdateReceivedDataModel(IReadOnlyDictionary<string, object> listOfProperties)
        {
            foreach (var pair in listOfProperties)
            {
                UnconditionallyUpdateReceivedDataModel(pair.Key, pair.Value);
            }
        }

        public void ConditionallyBindRadio(IRadio radio)
        {
            lock (boundRadios)
            {
                // A duplicate bind is ignored and the hook is not called a second time.
                if (boundRadios.Contains(radio))
                {
                    return;
                }
                boundRadios.Add(radio);
            }
            // Called outside the lock, so an override does not run while the list is held.
            OnNewRadioBinding(radio);
        }

        public void ConditionallyUnbindRadio(IRadio radio)
        {
            lock (boundRadios)
            {
                // Remove returns false for a radio that is not bound; then no hook is called.
                if (!boundRadios.Remove(radio))
                {
                    return;
                }
            }
            OnRadioUnbinding(radio);
        }

        public object GetReceivedDataModelProperty(string key)
        {
            return ConditionallyGetParameterValue(key, receivedDataModel);
        }

        public object GetRequestedDataModelProperty(string key)
        {
            return ConditionallyGetParameterValue(key, requestedDataModel);
        }

        public abstract void OnRequestedDataModelParameterChange(KeyValuePair<string, object> pair);

        public virtual void OnNewRadioBinding(IRadio radio)
        {
        }

        public virtual void OnRadioUnbinding(IRadio radio)
        {
        }

        public virtual void OnRunStateChanged(bool run)
        {
        }

        protected void UnconditionallyUpdateReceivedDataModel(string key, object value)
        {
            receivedDataModel[key] = value;
        }

        protected object ConditionallyGetParameterValue(string key, ConcurrentDictionary<string, object> model)
        {
            object value;
            // A missing key and a stored null both give null.
            return model.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Sends off the caller's thread, holding none while it waits; a packet the radio does not deliver is sent again after
        /// a delay that doubles each time, up to the given number of retries. Each delivered
        /// packet counts in messages_sent.
        /// </summary>
        protected void SendMessageToVehicle(TransmitPacket packet, int retries, int retryStartDelayMs)
        {
            // Copied to a local so the task uses the radio present at call time.
            var radio = xBeeRadio;
            if (radio == null)
            {
                return;
            }
            Task.Run(async () =>
            {
                var delay = retryStartDelayMs;
                // Makes retries + 1 tries; with retries 2 and a start of 100 ms, it waits 100, 200
                // and 400 ms after successive failures.
                for (var attempt = 0; attempt <= retries; attempt++)
                {
                    if (await radio.Device.SendPacketAsync(packet))
                    {
                        // Stored as a string, like other received values.
                        UnconditionallyUpdateReceivedDataModel("messages_sent", Interlocked.Increment(ref messagesSent).ToString());
                        return;
                    }
                    await Task.Delay(delay);
                    delay *= 2;
                }
                // The caller has already returned, so a failed send is seen only in this log.
                Logger.Instance.LogMessage("XBee: no delivery to " + DisplayName + " after " + (retries + 1) + " tries.");
            });
        }
    }
}
