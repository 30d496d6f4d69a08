/*
 * Describes one network interface: its name, its own and gateway addresses, and its loopback and
 * connection state.
 */
namespace com.ixberel.portable.sockets
{
    public interface INetworkInterface
    {
        INetworkIPAddress GateWayAddress { get; }

        INetworkIPAddress InterfaceAddress { get; }

        bool IsLoopBack { get; }

        bool IsConnected { get; }

        string Name { get; }
    }
}
