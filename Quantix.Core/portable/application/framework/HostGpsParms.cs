/*
 * Holds one GPS reading: availability, latitude and longitude fixed at construction, and a
 * changeable desired accuracy.
 */
using System.Runtime.Serialization;

namespace com.ixberel.portable.application.framework
{
    [DataContract]
    public class HostGpsParms : IHostGpsParms
    {
        public HostGpsParms(bool isGpsAvailable, double lat, double lon, double desiredAccuracy)
        {
            IsGpsAvailable = isGpsAvailable;
            Lat = lat;
            Lon = lon;
            DesiredAccuracy = desiredAccuracy;
        }

        /// <summary>
        /// The DataMember names set the serialized keys, so for example Lat appears as "lat".
        /// </summary>
        [DataMember(Name = "is_gps_available")]
        public bool IsGpsAvailable { get; }

        [DataMember(Name = "lat")]
        public double Lat { get; }

        [DataMember(Name = "lon")]
        public double Lon { get; }

        /// <summary>
        /// This is the only member with a setter, so the accuracy can change while the position
        /// stays fixed.
        /// </summary>
        [DataMember(Name = "desired_accuracy")]
        public double DesiredAccuracy { get; set; }
    }
}
