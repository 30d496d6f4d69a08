/*
 * Exposes a list of network interfaces, each described by INetworkInterface.
 */
using System.Collections.Generic;

namespace com.ixberel.portable.sockets
{
    public interface INetworkUtilities
    {
        List<INetworkInterface> NetworkInterfaces { get; }
    }
}
