/*
 * Placeholder INetworkInterface that can be constructed, but every property throws
 * NotImplementedException when read.
 */
using System;

namespace com.ixberel.portable.sockets
{
    public class INetworkInterfaceStub : INetworkInterface
    {
        /// <summary>
        /// Code that walks a list of interfaces fails on the first property read of this type, not
        /// when the object is added to the list.
        /// </summary>
        public INetworkIPAddress GateWayAddress
        {
            get { throw new NotImplementedException(); }
        }

        public INetworkIPAddress InterfaceAddress
        {
            get { throw new NotImplementedException(); }
        }

        public bool IsConnected
        {
            get { throw new NotImplementedException(); }
        }

        public bool IsLoopBack
        {
            get { throw new NotImplementedException(); }
        }

        public string Name
        {
            get { throw new NotImplementedException(); }
        }
    }
}
