/*
 * Wraps a TcpClient as the library's TCP client socket, and both constructors apply the same
 * defaults: 8 KB buffers, an effectively unbounded receive timeout, a 5 second send timeout and
 * Nagle's algorithm turned off. One constructor adopts an existing client, such as one returned by
 * a listener's accept. The other connects at once to the given address and port. Reads and writes
 * share the client's single network stream, and the close, dispose and connect calls all act on
 * that same client.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using System.IO;

using com.ixberel.portable;

namespace com.ixberel.portable.sockets
{
    public class TcpClientSocket : ITcpClientSocket, IDisposable
    {
        protected TcpClient backingTcpClient;

        private const int BUFFER_SIZE_DEFAULT = 8192;
        /// <summary>
        /// int.MaxValue milliseconds is about 24.8 days, so blocking reads in practice never time
        /// out.
        /// </summary>
        private const int RECEIVE_TIMEOUT_DEFAULT = int.MaxValue;
        private const int SEND_TIMEOUT_DEFAULT = 5000;

        /// <summary>
        /// For an adopted client, Host stays null and Port stays 0. ConnectAsync and Connect reach
        /// their connect calls only when the client is not yet connected.
        /// </summary>
        public TcpClientSocket(TcpClient backingTcpClient)
        {
            this.backingTcpClient = backingTcpClient;
            this.backingTcpClient.ReceiveBufferSize = BUFFER_SIZE_DEFAULT;
            this.backingTcpClient.SendBufferSize = BUFFER_SIZE_DEFAULT;
            this.backingTcpClient.ReceiveTimeout = RECEIVE_TIMEOUT_DEFAULT;
            this.backingTcpClient.SendTimeout = SEND_TIMEOUT_DEFAULT;
            this.backingTcpClient.NoDelay = true;
        }

        public TcpClientSocket(INetworkIPAddress ipAddress, ushort port)
        {

            this.Port = port;
            this.Host = ipAddress.ToString();
            // This TcpClient constructor connects synchronously, so the object is either connected
            // or has thrown before the defaults below are set.
            this.backingTcpClient = new TcpClient(this.Host, Port);

            this.backingTcpClient.ReceiveBufferSize = BUFFER_SIZE_DEFAULT;
            this.backingTcpClient.SendBufferSize = BUFFER_SIZE_DEFAULT;
            this.backingTcpClient.ReceiveTimeout = RECEIVE_TIMEOUT_DEFAULT;
            this.backingTcpClient.SendTimeout = SEND_TIMEOUT_DEFAULT;
            this.backingTcpClient.NoDelay = true;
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

        public int ReceiveBufferSize
        {
            get { return this.backingTcpClient.ReceiveBufferSize; }
            set { this.backingTcpClient.ReceiveBufferSize = value; }
        }

        public int SendBufferSize
        {
            get { return this.backingTcpClient.SendBufferSize; }
            set { this.backingTcpClient.SendBufferSize = value; }
        }

        public int ReceiveTimeout
        {
            get { return this.backingTcpClient.ReceiveTimeout; }
            set { this.backingTcpClient.ReceiveTimeout = value; }
        }

        public int SendTimeout
        {
            get { return this.backingTcpClient.SendTimeout; }
            set { this.backingTcpClient.SendTimeout = value; }
        }

        public Stream InputStream
        {
            // Both stream properties return the same NetworkStream of the client, and GetStream
            // throws if the client is not connected.
            get { return this.backingTcpClient.GetStream();  }
        }

        public Stream OutputStream
        {
            get { return this.backingTcpClient.GetStream(); }
        }

        public Task ConnectAsync(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested || this.backingTcpClient.Connected)
            {
                // A cancelled token yields an already completed task rather than a cancelled one;
                // so does a socket that its constructor has already connected.
                return Task.FromResult(-1);
            }

            return backingTcpClient.ConnectAsync(this.Host, this.Port);
        }

        public Task CloseAsync()
        {
            // Runs the synchronous Close on a thread-pool task, which completes when Close
            // returns; the task that Close itself returns is discarded.
            return Task.Factory.StartNew(() => { this.Close(); });
        }

        public Task Close()
        {
            try
            { 
                if (this.backingTcpClient.Connected)
                {
                    // The stream is closed before the client. A SocketException from either call
                    // is swallowed, so closing a broken connection does not throw.
                    this.backingTcpClient.GetStream().Close();
                    this.backingTcpClient.Close();
                }
            }
            catch(SocketException) {}

            // The task carries true when the client no longer reports itself connected, although
            // the declared type is plain Task.
            return Task.FromResult(!this.backingTcpClient.Connected);
        }

        public Task Connect(CancellationToken cancellationToken)
        {
            // A socket that its constructor has already connected is not connected again.
            if (!cancellationToken.IsCancellationRequested && !this.backingTcpClient.Connected)
            {
                this.backingTcpClient.Connect(this.Host, this.Port);
            }

            // The task carries whether the client is connected after the attempt. With a cancelled
            // token it only reports the current state.
            return Task.FromResult(this.backingTcpClient.Connected);
        }

        public void Dispose()
        {
            // Close acts only while the client is connected, so disposing an unconnected socket
            // does nothing.
            this.Close();
        }
    }
}
