/*
 * One received UDP datagram: the sender's address, the sender's port as text, and the bytes.
 */
namespace com.ixberel.portable.sockets
{
    public interface IUDPSocketMessagePayload
    {
        INetworkIPAddress RemoteAddress { get; }
        string RemotePort { get; }
        byte[] Data { get; }
    }
}
