/*
 * Builds an engineering-GUI vehicle from a JSON heartbeat payload. The payload is read as a flat
 * string dictionary holding a radio monitor id, a local radio id and the remote device's 64-bit
 * and 16-bit addresses. Those ids are used to ask the radio manager for a radio. Only when every
 * field is present and the radio is an XBeeRadio does it construct a BoomEngGuiVehicle, bind the
 * radio to it and pass it the payload. Otherwise the result is null.
 */
using System;
using System.Collections.Generic;
using Kveer.XBeeApi.Models;
using Newtonsoft.Json;

//This file is now specifically for the BoomEngGUI
namespace com.ixberel.lib.portable.boom.vehicle
{
    public class BoomEngGuiVehicleCreator : com.ixberel.portable.gcs.IVehicleCreator
    {
        private readonly com.ixberel.pgcs.Quantix.BoomRadioManager boomRadioManager;
        private readonly com.ixberel.portable.storage.native.INativeFileSystem fileSystem;
        private readonly com.ixberel.pgcs.IStorageManager storageManager;

        public BoomEngGuiVehicleCreator(com.ixberel.portable.gcs.IRadioManager radioManager,
            com.ixberel.portable.storage.native.INativeFileSystem fileSystem,
            com.ixberel.pgcs.IStorageManager storageManager)
        {
            // The constructor only accepts a BoomRadioManager behind the IRadioManager interface;
            // any other implementation makes this cast throw InvalidCastException.
            this.boomRadioManager = (com.ixberel.pgcs.Quantix.BoomRadioManager) radioManager;
            this.fileSystem = fileSystem;
            this.storageManager = storageManager;
        }

        public com.ixberel.portable.gcs.IVehicle CreateVehicle(string jsonPayload)
        {
            var payloadDict =
                JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonPayload);

            if (payloadDict != null)
            {
                string strVal;
                int radioMonitorId = 0, localRadioId = 0;
                XBee64BitAddress remote64Address = null;
                XBee16BitAddress remote16Address = null;
                // Each key is read only if the key before it was found, so a payload with
                // remote_device_address16 but no remote_device_address64 leaves both addresses
                // null. Convert.ToInt32 throws FormatException on non-numeric text and returns 0
                // for a null value.
                if (payloadDict.TryGetValue("radio_monitor_id", out strVal))
                {
                    radioMonitorId = Convert.ToInt32(strVal);
                    if (payloadDict.TryGetValue("local_radio_id", out strVal))
                    {
                        localRadioId = Convert.ToInt32(strVal);
                        if (payloadDict.TryGetValue("remote_device_address64", out strVal))
                        {
                            remote64Address = new XBee64BitAddress(strVal);
                            if (payloadDict.TryGetValue("remote_device_address16", out strVal))
                            {
                                remote16Address = new XBee16BitAddress(strVal);
                            }
                        }
                    }
                }

                // An id of 0 counts as missing, so a radio monitor or local radio numbered 0 can
                // never produce a vehicle.
                if (radioMonitorId != 0 && localRadioId != 0 && remote64Address != null && remote16Address != null)
                {
                    var radio = boomRadioManager.GetRadio(radioMonitorId, localRadioId);
                    // A null radio, or one of any other type, falls through to the null return.
                    if (radio is com.ixberel.portable.XBee.XBeeRadio)
                    {
                        var boomEngGuiVehicle = new com.ixberel.portable.boom.vehicle.BoomEngGuiVehicle(radioMonitorId,
                            (com.ixberel.portable.XBee.IXBeeRadio)radio, remote64Address, remote16Address,
                            storageManager, boomRadioManager);
                        boomEngGuiVehicle.ConditionallyBindRadio(radio);
                        // The dictionary that produced the vehicle is also handed to it as a
                        // heartbeat before it is returned.
                        boomEngGuiVehicle.OnVehicleHeartbeatDetected(payloadDict);
                        return boomEngGuiVehicle;
                    }
                }
            }

            return null;
        }
    }
}
