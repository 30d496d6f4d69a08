/*
 * Run subscribes to the serial port manager and replays the ports already present; each port is
 * connected on the thread pool and registered in radios under syncLock, and only then does its
 * device send messages to DataReceived. DataReceived hands them to packetParser, which a subclass
 * must set, usually from CreateXBeePacketParser with this monitor as listener, since the base
 * never assigns it. Heartbeats fill knownVehicles, keyed by vehicle name, with the radio whose
 * device id matches local_radio_id. Stopping Run, a vanished port or an absence report each remove
 * entries from these two maps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.ixberel.portable.gcs;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.serial;
using Kveer.XBeeApi.Connection;
using Kveer.XBeeApi.listeners;
using Kveer.XBeeApi.Models;
using Newtonsoft.Json;

namespace com.ixberel.portable.XBee
{
    /// <summary>
    /// Finds vehicles on the XBee radios attached as serial ports. While running, each port that
    /// appears is opened as a radio with the desired configuration; packets from every radio go
    /// through the packet parser, and a heartbeat from a vehicle not yet known raises
    /// VehicleAdditionDetected with the heartbeat as JSON. A vehicle reported absent is forgotten
    /// and VehicleRemovalDetected is raised; a port that goes away raises the radio's removal.
    /// </summary>
    public abstract class XBeeRadioMonitorBase : IRadioMonitor, IXBeePacketParserListener, IDataReceiveListener
    {
        /// <summary>
        /// Shared by every instance and bumped with Interlocked, so monitors get distinct ids
        /// counting from 1.
        /// </summary>
        private static int lastRadioMonitorId;

        protected readonly IAvSerialPortManager serialPortManager;
        protected readonly IIsolatedAppStorage isolatedAppStorage;
        protected IXBeeConnectionConfiguration desiredXBeeConnectionConfiguration;
        /// <summary>
        /// Until a subclass assigns it, DataReceived drops every packet.
        /// </summary>
        protected IXBeePacketParser packetParser;

        /// <summary>
        /// One radio per serial port; the port is the key for closing that radio when the port goes
        /// away or Run turns off.
        /// </summary>
        private readonly ConcurrentDictionary<IAvSerialPort, IXBeeRadio> radios = new ConcurrentDictionary<IAvSerialPort, IXBeeRadio>();
        /// <summary>
        /// Vehicle name to the radio that first heard it; a name is announced only when it is added
        /// here, so repeated heartbeats raise nothing.
        /// </summary>
        private readonly ConcurrentDictionary<string, IRadio> knownVehicles = new ConcurrentDictionary<string, IRadio>();
        /// <summary>
        /// Guards run together with radio registration, so a radio that finishes connecting after
        /// Run turns off is closed instead of left registered.
        /// </summary>
        private readonly object syncLock = new object();
        private bool run;

        protected XBeeRadioMonitorBase(IAvSerialPortManager serialPortManager, IXBeeConnectionConfiguration desiredXBeeConnectionConfiguration, IIsolatedAppStorage isolatedAppStorage)
        {
            this.serialPortManager = serialPortManager;
            this.desiredXBeeConnectionConfiguration = desiredXBeeConnectionConfiguration;
            this.isolatedAppStorage = isolatedAppStorage;
            RadioMonitorId = System.Threading.Interlocked.Increment(ref lastRadioMonitorId);
        }

        public event VehicleAdditionDetectedByMonitor VehicleAdditionDetected;
        public event VehicleRemovalDetectedByMonitor VehicleRemovalDetected;
        public event RadioRemovalDetectedByMonitor RadioRemovalDetectedByMonitor;

        public Int32 RadioMonitorId { get; }

        public Boolean Run
        {
            get { return run; }
            set
            {
                lock (syncLock)
                {
                    // Setting the same value again returns at once, so the port handlers are never
                    // subscribed twice.
                    if (run == value)
                    {
                        return;
                    }
                    run = value;
                    if (value)
                    {
                        serialPortManager.serialPortAdded += OnSerialPortAdded;
                        serialPortManager.serialPortRemoved += OnSerialPortRemoved;
                        // Each call only starts a task, so the lock is not held while radios
                        // connect.
                        foreach (var serialPort in serialPortManager.AvailableSerialPorts.ToList())
                        {
                            OnSerialPortAdded(serialPort);
                        }
                    }
                    else
                    {
                        serialPortManager.serialPortAdded -= OnSerialPortAdded;
                        serialPortManager.serialPortRemoved -= OnSerialPortRemoved;
                        // CloseRadio removes entries, so the keys are copied first.
                        foreach (var serialPort in radios.Keys.ToList())
                        {
                            CloseRadio(serialPort);
                        }
                        // No removal events are raised here; after a restart each vehicle is
                        // announced again on its next heartbeat.
                        knownVehicles.Clear();
                    }
                }
            }
        }

        public ICollection<IXBeeRadio> GetXBeeRadios()
        {
            // A copy, safe to enumerate while radios come and go.
            return radios.Values.ToList();
        }

        public IRadio GetRadio(int radioId)
        {
            // Matches the device id; null when no registered radio has it.
            return radios.Values.FirstOrDefault(radio => radio.UniqueId == radioId);
        }

        public abstract IXBeePacketParser CreateXBeePacketParser(IXBeePacketParserListener xBeePacketParserListener);

        public void OnExistingVehicleAbsenceDetected(IVehicle vehicle)
        {
            IRadio radio;
            // Only a vehicle whose display name equals a name taken from a heartbeat is removed
            // and reported; any other name raises nothing.
            if (knownVehicles.TryRemove(vehicle.DisplayName, out radio))
            {
                Logger.Instance.LogMessage("XBee: vehicle " + vehicle.DisplayName + " is absent.");
                InvokeVehicleRemovalDetectedByMonitor(RadioMonitorId, radio, vehicle.DisplayName);
            }
        }

        public void InvokeRadioRemovalDetectedByMonitor(IRadio radio)
        {
            RadioRemovalDetectedByMonitor?.Invoke(RadioMonitorId, radio);
        }

        public void InvokeVehicleRemovalDetectedByMonitor(Int32 radioMonitorId, IRadio radio, String vehicleName)
        {
            VehicleRemovalDetected?.Invoke(radioMonitorId, radio, vehicleName);
        }

        public void InvokeVehicleAdditionDetectedByMonitor(Int32 radioMonitorId, IRadio radio, String vehicleName, String jsonPayload)
        {
            VehicleAdditionDetected?.Invoke(radioMonitorId, radio, vehicleName, jsonPayload);
        }

        public void OnVehicleRadioBindingRemovedDueToRadioRemoval(String vehicleName)
        {
            // Forgets the vehicle without raising VehicleRemovalDetected, so its next heartbeat
            // announces it again.
            knownVehicles.TryRemove(vehicleName, out _);
        }

        public void DataReceived(XBeeMessage xbeeMessage)
        {
            // Called for each message from any radio whose device has this monitor as data
            // listener.
            packetParser?.ParsePacket(xbeeMessage);
        }

        public virtual void OnVehicleHeartbeatDetected(IReadOnlyDictionary<string, string> parameters)
        {
            string vehicleName;
            string localRadioId;
            // A heartbeat lacking either key is ignored.
            if (!parameters.TryGetValue("vehicle_name", out vehicleName) || !parameters.TryGetValue("local_radio_id", out localRadioId))
            {
                return;
            }
            // Convert.ToInt32 throws on text that is not a number; an id with no registered radio
            // makes the heartbeat ignored.
            var radio = GetRadio(Convert.ToInt32(localRadioId));
            // TryAdd makes the announcement happen once per name, through the first radio that
            // heard it; the payload is all the heartbeat's parameters as a JSON object.
            if (radio != null && knownVehicles.TryAdd(vehicleName, radio))
            {
                Logger.Instance.LogMessage("XBee: vehicle " + vehicleName + " detected.");
                InvokeVehicleAdditionDetectedByMonitor(RadioMonitorId, radio, vehicleName, JsonConvert.SerializeObject(parameters));
            }
        }

        /// <summary>
        /// These packet kinds are ignored unless a subclass overrides them.
        /// </summary>
        public virtual void OnVehicleReceivedPictureInformation(IReadOnlyDictionary<string, string> parameters)
        {
        }

        public virtual void OnVehicleReceivedMagCalMatrix(IReadOnlyDictionary<string, string> parameters)
        {
        }

        public virtual void OnVehicleReceivedModelUpdate(IReadOnlyDictionary<string, string> parameters)
        {
        }

        /// <summary>
        /// The radio is opened off the caller's thread, because finding its baud rate takes time.
        /// </summary>
        private void OnSerialPortAdded(IAvSerialPort serialPort)
        {
            // Nothing awaits the task, so its errors are only logged.
            Task.Run(() =>
            {
                try
                {
                    var device = desiredXBeeConnectionConfiguration.Connect(new SerialPortConnection(serialPort));
                    // With no answer the port stays unregistered and is tried again only if it is
                    // added again.
                    if (device == null)
                    {
                        Logger.Instance.LogMessage("XBee: no radio answers on " + serialPort.Name);
                        return;
                    }
                    var radio = new XBeeRadio(device);
                    lock (syncLock)
                    {
                        // If Run went off during Connect, or the port already has a radio, the new
                        // device is closed rather than kept.
                        if (!run || !radios.TryAdd(serialPort, radio))
                        {
                            device.Close();
                            return;
                        }
                    }
                    // Messages reach DataReceived only from here on, after the radio is
                    // registered.
                    device.AddDataListener(this);
                }
                catch (Exception e)
                {
                    Logger.Instance.LogException(e);
                }
            });
        }

        private void OnSerialPortRemoved(IAvSerialPort serialPort)
        {
            // Only a port that had a radio raises anything.
            var radio = CloseRadio(serialPort);
            if (radio != null)
            {
                // Vehicles heard through this radio are forgotten without VehicleRemovalDetected;
                // the radio removal is the only event raised.
                foreach (var vehicle in knownVehicles.Where(pair => pair.Value == radio).Select(pair => pair.Key).ToList())
                {
                    knownVehicles.TryRemove(vehicle, out _);
                }
                InvokeRadioRemovalDetectedByMonitor(radio);
            }
        }

        private IXBeeRadio CloseRadio(IAvSerialPort serialPort)
        {
            IXBeeRadio radio;
            if (!radios.TryRemove(serialPort, out radio))
            {
                return null;
            }
            // The listener is detached first, then the device is closed through Run, which closes
            // only an open device.
            radio.Device.RemoveDataListener(this);
            radio.Run = false;
            return radio;
        }
    }
}
