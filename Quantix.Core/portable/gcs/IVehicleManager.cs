/*
 * Contract for looking up vehicles by display name, listing their names, writing requested
 * properties, reading received properties or JSON, and toggling a run flag.
 */
using System;
using System.Collections.Generic;

namespace com.ixberel.portable.gcs
{
   public interface IVehicleManager
   {
        IReadOnlyList<string> ListOfVehicles { get; }
        void SetVehicleRequestedDataModelProperties(String displayName, IReadOnlyDictionary<String, Object> keyValuePairProperties);
        IReadOnlyDictionary<string, object> GetReceivedDataModelProperties(String displayName);
        String GetVehicleJSON(string displayName);
        Boolean Run { set; get; }
        IVehicle GetVehicle(String displayName);
   }
}
