/*
 * Hands out new TCP server and client sockets, taking one shared lock around each construction. A
 * single manager therefore builds at most one socket at a time.
 */
using com.ixberel.portable;

namespace com.ixberel.portable.sockets
{
    public class TcpSocketManager : ITcpSocketManager
    {
        private readonly object syncLock;

        public TcpSocketManager()
        {
            this.syncLock = new object();
        }

        public ITcpServerSocket GetNewServerSocket(INetworkIPAddress ipAddress, ushort port)
        {
            lock (this.syncLock)
            {
                return new TcpServerSocket(ipAddress, port);
            }
        }

        public ITcpServerSocket GetNewServerSocket(ushort port)
        {
            lock (this.syncLock)
            {
                // The port-only form listens on the IPv4 loopback address, so only connections
                // from this machine reach it.
                return new TcpServerSocket(new AVNetworkIPAddress((byte)127, 0, 0, 1), port);
            }
        }

        public ITcpClientSocket GetNewClientSocket(INetworkIPAddress ipAddress, ushort port)
        {
            lock (this.syncLock)
            {
                // Client construction connects immediately, so the lock is held for the whole
                // connection attempt.
                return new TcpClientSocket(ipAddress, port);
            }
        }
    }
}
