/*
 * Base TCP client socket whose settings are plain auto-properties that keep whatever is assigned,
 * while connect, close, both streams and Dispose throw NotImplementedException. The members are
 * virtual, so a subclass can replace only the operations it needs.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace com.ixberel.portable.sockets
{
    public class TcpClientSocketStub : ITcpClientSocket
    {
        /// <summary>
        /// These setters do no checking, so a negative timeout or buffer size is stored as given.
        /// </summary>
        public virtual ushort Port { get; set; }
        public virtual string Host { get; set; }
        public virtual int ReceiveBufferSize { get; set; }
        public virtual int SendBufferSize { get; set; }
        public virtual int ReceiveTimeout { get; set; }
        public virtual int SendTimeout { get; set; }
        public virtual Task ConnectAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public virtual Task CloseAsync()
        {
            throw new NotImplementedException();
        }

        public virtual Task Connect(CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public virtual Task Close()
        {
            throw new NotImplementedException();
        }

        public virtual Stream InputStream
        {
            get { throw new NotImplementedException(); }
        }

        public virtual Stream OutputStream
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Dispose is not virtual, so derived classes keep this throwing version unless they
        /// implement ITcpClientSocket again.
        /// </summary>
        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
