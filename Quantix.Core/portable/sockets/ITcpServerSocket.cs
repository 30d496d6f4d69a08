/*
 * Contract for a disposable listening TCP socket with host and port, and with binding, accepting
 * clients (given a timeout and a cancellation token) and closing, each in a synchronous and an
 * async form.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace com.ixberel.portable.sockets
{
    public interface ITcpServerSocket : IDisposable
    {
        ushort Port { get; set; }

        string Host { get; set; }

        bool Bind();

        ITcpClientSocket Accept(int timeoutMillis, CancellationToken cancellationToken);

        void Close();

        Task BindAsync();

        Task<ITcpClientSocket> AcceptAsync(int timeoutMillis, CancellationToken cancellationToken);

        Task CloseAsync();
    }
}
