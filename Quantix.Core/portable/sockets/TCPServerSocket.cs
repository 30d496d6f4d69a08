/*
 * Wraps a TcpListener as the library's TCP server socket for one address and port. On the
 * listening socket it allows address sharing and sets a 60 second receive timeout, an 8 KB receive
 * buffer and Nagle turned off. Bind or BindAsync must start the listener before any accept. Each
 * accepted connection is wrapped in a TcpClientSocket, which applies its own defaults over these
 * settings.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using com.ixberel.portable;

namespace com.ixberel.portable.sockets
{
    public class TcpServerSocket : ITcpServerSocket, IDisposable
    {
        protected TcpListener backingTcpServer;

        public TcpServerSocket(INetworkIPAddress ipAddress, ushort port)
        {
            this.Port = port;
            this.Host = ipAddress.ToString();
            // The address is parsed from its text form, so the INetworkIPAddress must render as
            // text that IPAddress.Parse accepts, or construction throws a FormatException.
            this.backingTcpServer = new TcpListener(IPAddress.Parse(ipAddress.ToString()), port);
            this.backingTcpServer.ExclusiveAddressUse = false;
            this.backingTcpServer.Server.ReceiveTimeout = 60000;
            this.backingTcpServer.Server.ExclusiveAddressUse = false;
            this.backingTcpServer.Server.ReceiveBufferSize = 8192;
            this.backingTcpServer.Server.NoDelay = true;
        }

        public ushort Port
        {
            get;
            set;
        }

        public string Host
        {
            get;
            set;
        }

        public Task BindAsync()
        {
            // A failure to start shows up as a faulted task here, whereas Bind turns a
            // SocketException into false.
            return Task.Factory.StartNew(() => { this.backingTcpServer.Start(); });
        }

        public async Task<ITcpClientSocket> AcceptAsync(int timeoutMillis, CancellationToken cancellationToken)
        {
            var retval = new TcpClientSocket(await this.backingTcpServer.AcceptTcpClientAsync());
            
            return retval;
        }

        public Task CloseAsync()
        {
	        return Task.Factory.StartNew(() => { this.backingTcpServer.Stop(); });
        }

        public bool Bind()
        {
            try
            {
                this.backingTcpServer.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// This explicit interface Accept blocks and returns null on a SocketException. The public
        /// Accept below wraps its result in a task and lets the exception escape.
        /// </summary>
        ITcpClientSocket ITcpServerSocket.Accept(int timeoutMillis, CancellationToken cancellationToken)
        {
            try
            {
                return new TcpClientSocket(this.backingTcpServer.AcceptTcpClient());
            }
            catch (SocketException) {}

            return null;
        }

        public void Close()
        {
            try
            {
                this.backingTcpServer.Stop();
            }
            catch (SocketException) {}
        }

        public Task<ITcpClientSocket> Accept(int timeoutMillis, CancellationToken cancellationToken)
        {
            return Task.FromResult((ITcpClientSocket)new TcpClientSocket(this.backingTcpServer.AcceptTcpClient()));
        }

        public void Dispose()
        {
            this.Close();
        }
    }
}
