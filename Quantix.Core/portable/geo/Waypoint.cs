using Newtonsoft.Json;

namespace com.ixberel.portable.geo
{
    /// <summary>
    /// Concrete waypoint; all behavior comes from WaypointBase.
    /// </summary>
    public class Waypoint : WaypointBase
    {
        [JsonConstructor]
        public Waypoint() : base() { }

        /// <summary>
        /// Preferred copy constructor for mostly freezing the state of a waypoint
        /// </summary>
        /// <param name="that"></param>
        public Waypoint(Waypoint that) : base(that) { }

        public Waypoint(LatLon latlon, string type = "", string id = "") : base(latlon, type, id) { }

        public Waypoint(Location location, string type = "", string id = "") : base(location, type, id) { }

        /// <summary>
        /// Parses a JSON string in the format ToJson writes.
        /// </summary>
        public Waypoint(string json) : base(json) { }
    }
}
