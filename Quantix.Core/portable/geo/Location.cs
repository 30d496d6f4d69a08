using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace com.ixberel.portable.geo
{
    /// <summary>
    /// Position plus height data. Lat and Lon are stored in the LatLon struct field; Alt is derived
    /// unless set explicitly.
    /// </summary>
    [DataContract]
    public class Location
    {
        [IgnoreDataMember]
        public LatLon LatLon;

        [JsonConstructor]
        public Location()
            : base()
        {

        }

        public Location(double lat = 0, double lon = 0, double agl = 0, double dted = 0)
        {
            // LatLon is a struct field, so its members can be assigned directly without a copy.
            LatLon.Lat = lat;
            LatLon.Lon = lon;
            Agl = agl;
            Dted = dted;
        }

        /// <summary>
        /// Pass in a latlon you presumably already have to avoid copying the values twice.
        /// 
        /// I think retaining the array semantics for lat-lon pairs is a bad idea.
        /// Two non-mutable Doubles makes the advantage moot. Ditching it.
        /// </summary>
        /// <param name="latLon"></param>
        /// <param name="agl"></param>
        /// <param name="dted"></param>
        public Location(LatLon latLon, double agl = 0, double dted = 0)
        {
            // LatLon is a struct, so the value is copied and later changes to the argument do not
            // affect this Location.
            LatLon = latLon;
            Agl = agl;
            Dted = dted;
        }

        [DataMember]
        public double Dted { get; set; }

        [DataMember]
        public double Lat
        {
            get
            {
                return LatLon.Lat;
            }
            set
            {
                LatLon.Lat = value;
            }
        }

        [DataMember]
        public double Lon
        {
            get
            {
                return LatLon.Lon;
            }
            set
            {
                LatLon.Lon = value;
            }
        }

        private double deserializedAlt = 0;

        /// <summary>
        /// Computed from Dted and Agl unless a value has been set explicitly,
        /// e.g. by deserialization, in which case that value is returned.
        /// </summary>
        [DataMember]
        public double Alt
        {
            get
            {
                // A stored value of exactly 0 counts as unset, so setting Alt to 0 falls back to
                // Dted + Agl. Example: Dted 100 and Agl 50 give 150.
                return deserializedAlt == 0 ? Dted + Agl : deserializedAlt;
            }
            set
            {
                deserializedAlt = value;
            }
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static Location FromJson(string json)
        {
            return JsonConvert.DeserializeObject<Location>(json);
        }

        [DataMember]
        public double Agl { get; set; }
    }
}
