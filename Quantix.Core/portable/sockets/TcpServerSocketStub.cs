/*
 * Base listening TCP socket whose Host and Port are plain auto-properties, while bind, accept,
 * close and Dispose, in both forms, throw NotImplementedException. The virtual members let a
 * subclass override them one at a time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace com.ixberel.portable.sockets
{
    public class TcpServerSocketStub : ITcpServerSocket
    {
        public virtual ushort Port { get; set; }
        public virtual string Host { get; set; }
        public virtual bool Bind()
        {
            throw new NotImplementedException();
        }

        public virtual ITcpClientSocket Accept(int timeoutMillis, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public virtual void Close()
        {
            throw new NotImplementedException();
        }

        public virtual Task BindAsync()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Because this method is not async, the exception reaches the caller directly instead of
        /// through a Task.
        /// </summary>
        public virtual Task<ITcpClientSocket> AcceptAsync(int timeoutMillis, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public virtual Task CloseAsync()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Dispose is not virtual, so a subclass cannot override it and keeps this throwing body
        /// unless it implements ITcpServerSocket again.
        /// </summary>
        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
