/*
 * Placeholder payload that can be constructed, but reading Data, RemoteAddress or RemotePort
 * throws NotImplementedException.
 */
using System;

namespace com.ixberel.portable.sockets
{
    public class IUDPSocketMessagePayloadStub : IUDPSocketMessagePayload
    {
        public byte[] Data
        {
            get { throw new NotImplementedException(); }
        }

        public INetworkIPAddress RemoteAddress
        {
            get { throw new NotImplementedException(); }
        }

        public string RemotePort
        {
            get { throw new NotImplementedException(); }
        }
    }
}
