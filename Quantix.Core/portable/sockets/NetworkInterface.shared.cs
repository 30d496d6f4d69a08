/*
 * Holds a read-only description of one network interface (its address, gateway, name, and
 * connection and loopback flags), set once through the constructor. Value equality compares the
 * name, the interface address text and the connection state.
 */
namespace com.ixberel.portable.sockets
{
    public class NetworkInterface
        : INetworkInterface
    {
        private const string NON_ROUTABLE_ADDRESS = "0.0.0.0";
        private const string NO_NAME = "No name";

        /// <summary>
        /// Passes nulls through, so Name ends up null rather than NO_NAME, because the main
        /// constructor's assignment runs after the property initializer.
        /// </summary>
        public NetworkInterface() 
            : this(null, null, null, false, false)
        {
        }

        public string Name { get; } = NO_NAME;

        public NetworkInterface(INetworkIPAddress ipAddress, INetworkIPAddress gatewayAddress, string name, bool isConnected, bool isLoopBack)
        {
            GateWayAddress = gatewayAddress;
            InterfaceAddress = ipAddress;
            Name = name;
            IsConnected = isConnected;
            IsLoopBack = isLoopBack;
        }

        public INetworkIPAddress GateWayAddress { get; }

        public INetworkIPAddress InterfaceAddress { get; }

        public bool IsLoopBack { get; }

        public bool IsConnected { get; }

        public static bool operator == (NetworkInterface interfaceA, NetworkInterface interfaceB)
        {
            if (ReferenceEquals(interfaceA, interfaceB))
                return true;

            if (ReferenceEquals(interfaceA, null) || ReferenceEquals(interfaceB, null))
                return false;

            // string.Compare treats two null names as equal, and addresses match by their ToString
            // text, so two null addresses also count as equal. The gateway and loopback flags are
            // not compared.
            return string.Compare(interfaceA.Name, interfaceB.Name) == 0 &&
                interfaceA.InterfaceAddress?.ToString() == interfaceB.InterfaceAddress?.ToString() &&
                interfaceA.IsConnected == interfaceB.IsConnected;
        }

        public static bool operator != (NetworkInterface interfaceA, NetworkInterface interfaceB)
        {
            return !(interfaceA == interfaceB);
        }

        public override bool Equals(object obj)
        {
            // A null or differently typed argument fails the is test and returns false.
            if (!(obj is NetworkInterface))
                return false;

            return this == (NetworkInterface)obj;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
