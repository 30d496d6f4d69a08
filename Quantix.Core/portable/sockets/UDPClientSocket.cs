/*
 * Wraps a UdpClient as the library's UDP socket for one address and port. For a non-listener, the
 * constructor connects the client to that end point, which fixes the default destination for Send.
 * For a listener, it only remembers the end point so that Bind can later bind the socket to it
 * locally. Receive blocks for one datagram and reports its sender. Socket errors from Send, Bind
 * and Receive are rethrown as AVSocketException, carrying the original message and error code.
 */
using System;
using System.Threading.Tasks;

using System.Net;
using System.Net.Sockets;

using com.ixberel.portable;

namespace com.ixberel.portable.sockets
{
    public class UDPClientSocket : IUDPClientSocket
    {
        protected UdpClient backingUdpClient;

        private INetworkIPAddress ipAddress;
        private int port;
        private IPEndPoint localEndPoint;

        public UDPClientSocket() : this(new AVNetworkIPAddress(0, 0, 0, 0), 0, false) {}

        public UDPClientSocket(INetworkIPAddress ipAddress, int port, bool listener)
        {
            this.backingUdpClient = new UdpClient();
            System.Net.IPAddress parsedIpAddress;
            // An address whose text IPAddress cannot parse makes the constructor throw a plain
            // Exception instead of returning a socket.
            if (System.Net.IPAddress.TryParse(ipAddress.ToString(), out parsedIpAddress))
            {
                this.localEndPoint = new IPEndPoint(parsedIpAddress, port);
                this.ipAddress = ipAddress;
                this.port = port;

                if (!listener)
                {
                    // Connecting a UDP socket sends nothing. It sets the default remote end point
                    // used by the send calls without an address, and limits received datagrams to
                    // that peer.
                    this.backingUdpClient.Connect(this.localEndPoint);
                }
            }
            else
            {
                this.backingUdpClient = null;
                throw new Exception("Invalid IPAddress");
            }
        }

        #region ISocket Implementation

        public INetworkIPAddress IPAddress
        {
            get { return this.ipAddress; }
        }

        public int Port
        {
            get { return this.port; }
        }

        public void Close()
        {
            var socket = this.backingUdpClient.Client;
            // Close on the underlying Socket is attempted only when it is bound; the UdpClient
            // itself is closed in every case.
            if(socket.IsBound)
            {
                this.backingUdpClient.Client.Close();
            }

            this.backingUdpClient.Close();
        }

        public Task SendAsync(byte[] data, int length, string address, int port)
        {
            return this.backingUdpClient.SendAsync(data, length, address, port);
        }

        public void Send(byte[] data, int length)
        {
            try
            {
                backingUdpClient.Send(data, length);
                
            }
            catch (SocketException socketException)
            {
                // The SocketException's stack trace and source are passed along as plain values,
                // and the inner-exception argument is null.
                throw new AVSocketException(socketException.Message, socketException.StackTrace, socketException.Source, null, socketException.ErrorCode, socketException.HelpLink);
            }
        }

        public void Bind()
        {
            try
            {
                // Binds locally to the end point remembered by the constructor, which gives a
                // listener socket an address to receive on.
                this.backingUdpClient.Client.Bind(this.localEndPoint);
                this.backingUdpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }
            catch (SocketException socketException)
            {
                throw new AVSocketException(socketException.Message, socketException.StackTrace, socketException.Source, null, socketException.ErrorCode, socketException.HelpLink);
            }
        }

        public Task SendAsync(byte[] data, int length)
        {
            return this.backingUdpClient.SendAsync(data, length);
        }

        public IUDPSocketMessagePayload Receive()
        {
            try
            {
                // The end point starts as any address and port 0. Receive overwrites it with the
                // datagram's sender, which becomes the payload's remote address and port.
                IPEndPoint localEndPoint = new IPEndPoint(System.Net.IPAddress.Any, 0);
                byte[] receivedData = backingUdpClient.Receive(ref localEndPoint);
                return new UDPSocketMessagePayload(new AVNetworkIPAddress(localEndPoint.Address.ToString()), localEndPoint.Port, receivedData);
            }
            catch (SocketException socketException)
            {
                throw new AVSocketException(socketException.Message, socketException.StackTrace, socketException.Source, null, socketException.ErrorCode, socketException.HelpLink);

            }
        }

        #endregion ISocket Implementation
    }
}
