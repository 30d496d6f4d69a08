namespace com.ixberel.portable.sockets
{
    /// <summary>
    /// Use the ITcpSocketManager to get both Client <c>ITcpClientSocket</c>
    /// and Server <c>ITcpServerSocket</c> sockets.
    /// </summary>
    public interface ITcpSocketManager
    {
        /// <summary>
        /// The overload taking only a port leaves the bind address to the implementation.
        /// </summary>
        ITcpServerSocket GetNewServerSocket(INetworkIPAddress ipAddress, ushort port);

        ITcpServerSocket GetNewServerSocket(ushort port);

        ITcpClientSocket GetNewClientSocket(INetworkIPAddress ipAddress, ushort port);
    }
}
