/*
 * A mutable latitude/longitude pair in degrees that writes its own JSON by hand and reads it back
 * through Json.NET; ToString returns the same text as ToJson.
 */
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace com.ixberel.portable.geo
{
    [DataContract]
    public struct LatLon
    {
        /// <summary>
        /// Formatting uses the invariant culture, so numbers always use a decimal point.
        /// </summary>
        public string ToJson()
        {
            return string.Format(
                CultureInfo.InvariantCulture,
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

        /// <summary>
        /// The Lat and Lon keys written by ToJson map back onto the properties; a key that is
        /// absent leaves that value at zero.
        /// </summary>
        public static LatLon FromJson(string json)
        {
            return JsonConvert.DeserializeObject<LatLon>(json);
        }
    }
}
