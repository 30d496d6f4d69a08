/*
 * Exercises the portable TCP and UDP socket wrappers over loopback. A server socket accepts a
 * client and both sides exchange bytes, an unanswered connect fails, a UDP datagram crosses from a
 * sender to a bound listener, and a second bind of a taken port raises a coded exception. The
 * socket managers come from PortableSocketsComposer after Composition.EnsureComposed, while two
 * tests build the socket classes directly. Ports come from the helpers below, which let the
 * operating system choose an unused one.
 */
using com.ixberel.portable.sockets;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Quantix.Tests
{
    public class SocketsTests
    {
        private static readonly AVNetworkIPAddress Loopback = new AVNetworkIPAddress("127.0.0.1");

        /// <summary>
        /// Binds port 0 so the operating system assigns an unused TCP port, then reads it back and
        /// releases it for the test to bind.
        /// </summary>
        private static ushort FreeTcpPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Works like FreeTcpPort for UDP; the using block closes the probe socket, so the port is
        /// released on return.
        /// </summary>
        private static int FreeUdpPort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }

        [Fact]
        public async Task ServerSocketAcceptsAClientAndBytesFlowBothWays()
        {
            Composition.EnsureComposed();
            var manager = PortableSocketsComposer.TcpSocketManager;
            var port = FreeTcpPort();
            var server = manager.GetNewServerSocket(port);
            Assert.True(server.Bind());

            // Accept blocks for up to 1000 ms, so it runs on another task while the client
            // connects below.
            var accepted = Task.Run(() => server.Accept(1000, CancellationToken.None));
            var client = manager.GetNewClientSocket(Loopback, port);
            var peer = await accepted;
            Assert.NotNull(peer);
            // The socket comes connected, and connecting it as the interface says keeps it so.
            Assert.True(await (Task<bool>)client.Connect(CancellationToken.None));
            await client.ConnectAsync(CancellationToken.None);

            client.OutputStream.Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
            var buffer = new byte[4];
            // ReadAtLeast keeps reading until 4 bytes arrive, so a write split across segments
            // still fills the buffer.
            Assert.Equal(4, peer.InputStream.ReadAtLeast(buffer, 4));
            Assert.Equal("ping", Encoding.ASCII.GetString(buffer));

            peer.OutputStream.Write(Encoding.ASCII.GetBytes("pong"), 0, 4);
            Assert.Equal(4, client.InputStream.ReadAtLeast(buffer, 4));
            Assert.Equal("pong", Encoding.ASCII.GetString(buffer));

            // A receive timeout set on the client is the one its reads keep.
            client.ReceiveTimeout = 200;
            var read = Task.Run(() => client.InputStream.Read(buffer, 0, 4));
            // With no data sent, the read ends in an IOException after about 200 ms. WaitAsync
            // caps the wait at 5 s so that a read that never returned would fail the test rather
            // than hang it.
            await Assert.ThrowsAsync<IOException>(() => read.WaitAsync(TimeSpan.FromSeconds(5)));

            client.Close();
            peer.Close();
            server.Close();

            // Once closed, the port is free to be bound again.
            var again = manager.GetNewServerSocket(port);
            Assert.True(again.Bind());
            again.Close();
        }

        [Fact]
        public async Task AwaitedConnectFailsWhenNothingListens()
        {
            // FreeTcpPort released the port and nothing binds it again, so the connect is refused.
            var client = new TcpClientSocket(new TcpClient()) { Host = "127.0.0.1", Port = FreeTcpPort() };
            await Assert.ThrowsAsync<SocketException>(() => client.ConnectAsync(CancellationToken.None));
        }

        [Fact]
        public void UdpClientSendsAndListenerReceivesOnLoopback()
        {
            Composition.EnsureComposed();
            var manager = PortableSocketsComposer.UdpSocketManager;
            var port = FreeUdpPort();
            // Created with true and then bound, this socket receives; the sender, created with
            // false, is never bound.
            var listener = manager.GetNewClientSocket(Loopback, port, true);
            listener.Bind();
            var sender = manager.GetNewClientSocket(Loopback, port, false);
            sender.Send(Encoding.ASCII.GetBytes("hello"), 5);

            var payload = listener.Receive();
            Assert.Equal("hello", Encoding.ASCII.GetString(payload.Data));
            // The reported sender address is the loopback address the datagram came from.
            Assert.Equal("127.0.0.1", payload.RemoteAddress.ToString());
            sender.Close();
            listener.Close();
        }

        [Fact]
        public void BindingATakenPortThrowsASocketExceptionWithItsCode()
        {
            var port = FreeUdpPort();
            var socket = new UDPClientSocket(Loopback, port, true);
            socket.Bind();
            // The first socket still holds the port, so binding a second socket to it fails.
            var error = Assert.Throws<AVSocketException>(() => new UDPClientSocket(Loopback, port, true).Bind());
            Assert.NotEqual(0, error.ErrorCode);
            // A non-empty stack trace shows that the exception was thrown and not only
            // constructed.
            Assert.False(string.IsNullOrEmpty(error.StackTrace));
            socket.Close();
        }
    }
}
