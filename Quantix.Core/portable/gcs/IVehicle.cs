/*
 * Contract for a vehicle that holds two property models, one requested and one received, each
 * updated from and read as string-keyed dictionaries. It also carries a list of bound radios and
 * an event that passes property dictionaries.
 */
using System;
using System.Collections.Generic;

namespace com.ixberel.portable.gcs
{
    public delegate void VehicleEvent(IReadOnlyDictionary<string, object> properties);

    public interface IVehicle
    {
        event VehicleEvent vehicleEvent;

        void InvokeVehicleEvent(IReadOnlyDictionary<string, object> properties);

        int UniqueId { get; }
        string DisplayName { get; }
        Boolean Run { get; set;  }

        void UpdateRequestedDataModel(IReadOnlyDictionary<string, object> listOfProperties);
        void UpdateReceivedDataModel(IReadOnlyDictionary<string, object> listOfProperties);
        
        IReadOnlyDictionary<string, object> ReceivedDataModel { get; }
        String ReceivedDataModelJson { get; }

        /// <summary>
        /// Radios are added through ConditionallyBindRadio; the binding condition is left to
        /// implementers.
        /// </summary>
        IReadOnlyList<IRadio> BoundRadios { get; }
        void ConditionallyBindRadio(IRadio radio);
        void ConditionallyUnbindRadio(IRadio radio);
        object GetReceivedDataModelProperty(string key);
        object GetRequestedDataModelProperty(string key);
    }
}
