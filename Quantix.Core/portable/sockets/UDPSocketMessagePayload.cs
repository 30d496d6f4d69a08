/*
 * Holds one received UDP datagram: its bytes, the sender's address and the sender's port. All
 * three are set at construction and cannot be changed from outside.
 */
namespace com.ixberel.portable.sockets
{
    using com.ixberel.portable;

    public class UDPSocketMessagePayload : IUDPSocketMessagePayload
    {
        private int port;

        private UDPSocketMessagePayload()
        {
        }

        public UDPSocketMessagePayload(INetworkIPAddress remoteIP, int remotePort, byte[] data)
        {
            this.RemoteAddress = remoteIP;
            this.port = remotePort;
            this.Data = data;
        }

        public byte[] Data
        {
            get;
            private set;
        }

        public INetworkIPAddress RemoteAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// The port is stored as an int but exposed only as decimal text, so 5353 becomes "5353".
        /// </summary>
        public string RemotePort
        {
            get { return this.port.ToString(); }
        }
    }
}
