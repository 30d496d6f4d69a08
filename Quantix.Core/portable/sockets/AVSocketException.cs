/*
 * Socket exception that carries a numeric error code along with the values passed on to
 * AVException.
 */
using System;

namespace com.ixberel.portable.sockets
{
    public class AVSocketException : AVException
    {
        private int errorCode;

        public AVSocketException(
            string message,
            string stackTrace,
            string source = null,
            Exception interException = null,
            int errorCode = 0,
            string helpLink = null) : base(message, stackTrace, source, interException, helpLink)
        {
            // The code stays 0 when the caller supplies none.
            this.errorCode = errorCode;
        }

        public int ErrorCode { get { return errorCode; } }
    }
}
