/*
 * Contract for a disposable TCP client socket whose host, port, buffer sizes and timeouts can be
 * set. It connects and closes through two method pairs that both return Task, and data moves
 * through separate input and output streams.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace com.ixberel.portable.sockets
{
    public interface ITcpClientSocket : IDisposable
    {
        ushort Port { get; set; }

        string Host { get; set; }

        int ReceiveBufferSize { get; set; }

        int SendBufferSize { get; set; }

        int ReceiveTimeout { get; set; }

        int SendTimeout { get; set; }

        Task ConnectAsync(CancellationToken cancellationToken);

        Task CloseAsync();

        Task Connect(CancellationToken cancellationToken);

        Task Close();

        Stream InputStream { get; }

        Stream OutputStream { get; }
    }
}
