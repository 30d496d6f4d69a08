namespace com.ixberel.portable.sockets
{
    /// <summary>
    /// The UDP Socket Manager provides access to the platform sockets.
    /// </summary>
    public interface IUDPSocketManager
    {
        /// <summary>
        /// Creates a new UDP client socket for the given address and port.
        /// </summary>
        IUDPClientSocket GetNewClientSocket(
          INetworkIPAddress address,
          int port,
          bool listener);
    }
}
