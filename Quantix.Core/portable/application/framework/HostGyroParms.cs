/*
 * Holds one fixed gyro reading of x, y, z and bearing as floats. The DataMember attributes
 * serialize them under lowercase names, for example Bearing as "bearing".
 */
using System.Runtime.Serialization;

namespace com.ixberel.portable.application.framework
{
    [DataContract]
    public class HostGyroParms : IHostGyroParms
    {
        public HostGyroParms(float x, float y, float z, float bearing)
        {
            X = x;
            Y = y;
            Z = z;
            Bearing = bearing;
        }

        [DataMember(Name = "x")]
        public float X { get; }

        [DataMember(Name = "y")]
        public float Y { get; }

        [DataMember(Name = "z")]
        public float Z { get; }

        [DataMember(Name = "bearing")]
        public float Bearing { get; }
    }
}
