/*
 * Contract for a named waypoint with id, latitude, longitude, two altitudes and a validity check.
 */
using System;

namespace com.ixberel.portable.gcs
{
    public interface IWaypoint
    {
        Int32 ID { get; }
        String Name { get; }
        Double Latitude { get; }
        Double Longitude { get; }
        Double Altitude { get; }
        Double DTEDAltitude { get; }
        Boolean IsValid();
    }
}
