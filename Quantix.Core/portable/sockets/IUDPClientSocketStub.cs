/*
 * Placeholder IUDPClientSocket that can be constructed, but every member throws
 * NotImplementedException, including the Port and IPAddress getters.
 */
using System;
using System.Threading.Tasks;

namespace com.ixberel.portable.sockets
{
    public class IUDPClientSocketStub : IUDPClientSocket
    {
        public INetworkIPAddress IPAddress
        {
            get { throw new NotImplementedException(); }
        }

        public int Port
        {
            get { throw new NotImplementedException(); }
        }

        public void Bind()
        {
            throw new NotImplementedException();
        }

        public void Close()
        {
            throw new NotImplementedException();
        }

        public IUDPSocketMessagePayload Receive()
        {
            throw new NotImplementedException();
        }

        public void Send(byte[] data, int length)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The exception is thrown at the call itself, before any Task exists, so callers see it in
        /// the same way as from the synchronous Send, not through a faulted task.
        /// </summary>
        public Task SendAsync(byte[] data, int length)
        {
            throw new NotImplementedException();
        }
    }
}
