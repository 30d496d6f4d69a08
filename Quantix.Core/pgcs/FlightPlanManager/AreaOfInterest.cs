/*
 * Holds a named lat/lon polygon and converts it to and from JSON with Newtonsoft. As the class is
 * a DataContract, only Name and the protected PolygonPrivate are serialized, the latter under the
 * key "Polygon"; the read-only Polygon view is not serialized.
 */
using System.Collections.Generic;
using com.ixberel.portable.geo;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace com.ixberel.pgcs.FlightPlanManager
{
    [DataContract]
    public class AreaOfInterest
    {
        public static AreaOfInterest FromJson(string json)
        {
            return JsonConvert.DeserializeObject<AreaOfInterest>(json);
        }

        public AreaOfInterest(string name, IList<LatLon> polygon)
        {
            Name = name;
            PolygonPrivate = polygon;
        }

        [JsonConstructor]
        public AreaOfInterest()
        {
        }

        [DataMember]
        public string Name { get; set; }

        public IReadOnlyList<LatLon> Polygon
        {
            // The cast needs the stored list to also implement IReadOnlyList, as List<T> and
            // arrays do.
            get { return (IReadOnlyList<LatLon>)PolygonPrivate; }
        }

        [DataMember(Name = "Polygon")]
        protected IList<LatLon> PolygonPrivate { get; set; }

        public virtual string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
