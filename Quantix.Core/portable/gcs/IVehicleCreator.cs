/*
 * Contract that builds a vehicle from a JSON payload string.
 */
using System;

namespace com.ixberel.portable.gcs
{
    public interface IVehicleCreator
    {
        IVehicle CreateVehicle(String jsonPayload);
    }
}
