/*
 * Creates UDP sockets under a per-manager lock. Each construction, including the connect a
 * non-listener performs, therefore runs for one socket at a time per manager.
 */
using com.ixberel.portable;

namespace com.ixberel.portable.sockets
{
    public class UDPSocketManager : IUDPSocketManager
    {
        private readonly object syncLock;

        public UDPSocketManager()
        {
            this.syncLock = new object();
        }

        public IUDPClientSocket GetNewClientSocket(INetworkIPAddress ipAddress, int port, bool listener)
        {
            lock (this.syncLock)
            {
                return new UDPClientSocket(ipAddress, port, listener);
            }
        }
    }
}
