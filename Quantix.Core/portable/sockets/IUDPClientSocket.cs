/*
 * Contract for a UDP socket that binds, sends the first length bytes of a buffer, receives
 * payloads, closes and reports its address and port.
 */
using System.Threading.Tasks;

namespace com.ixberel.portable.sockets
{
    public interface IUDPClientSocket
    {
        void Bind();

        void Close();

        void Send(byte[] data, int length);

        IUDPSocketMessagePayload Receive();

        INetworkIPAddress IPAddress { get; }

        int Port { get; }

        Task SendAsync(byte[] data, int length);
    }
}
