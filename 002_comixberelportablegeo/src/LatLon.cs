using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace com.ixberel.portable.geo
{
    [DataContract]
    public struct LatLon
    {
        /// <summary>
        /// Formatting uses the current culture, so a decimal comma yields invalid JSON.
        /// </summary>
        public string ToJson()
        {
            return string.Format(
                "{{ \"{0}\": {1}, \"{2}\": {3} }}",
                nameof(Lat),
                Lat,
                nameof(Lon),
                Lon
            );
        }

        public override string ToString()
        {
            return ToJson();
        }

        public LatLon(double lat, double lon)
        {
            Lat = lat;
            Lon = lon;
        }

        [DataMember]
        public double Lat { get; set; }

        [DataMember]
        public double Lon { get; set; }

        public static LatLon FromJson(string json)
        {
            return JsonConvert.DeserializeObject<LatLon>(json);
        }
    }
}
