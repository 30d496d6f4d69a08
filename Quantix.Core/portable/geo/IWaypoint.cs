/*
 * Describes a waypoint as identity, type, bearing, location, contingency and a free-form property
 * bag, with JSON output and input, plus a turn-direction enum and two waypoint type names.
 */
using System.Collections.Generic;

namespace com.ixberel.portable.geo
{
    public interface IWaypoint
    {
        string ID { get; set; }
        string Type { get; set; }
        double Bearing { get; set; }

        Location Location { get; set; }
        
        string Contingency { get; set; }
        Dictionary<string, object> Properties { get; set; }

        string ToJson();
        string ToJson(List<string> propertyExcludeList);

        void FromJson(string json);
        string ToJsonWithArcPath();
    }

    public enum Rotation
    {
        /// <summary>
        /// Clockwise and CounterClockwise share the values of CW and CCW, so either name compares
        /// equal.
        /// </summary>
        CW,
        CCW,
        Clockwise = CW,
        CounterClockwise = CCW
    }

    public static class WaypointType
    {
        public const string Takeoff = "Takeoff";
        public const string Land = "Land";
    }
}
