using System;

namespace com.ixberel.portable.sockets
{
    /// <summary>
    /// Exception that carries the stack trace and source of the failure it wraps.
    /// </summary>
    public class AVException : Exception
    {
        private readonly string stackTrace;

        public AVException(string message, string stackTrace, string source, Exception innerException, string helpLink)
            : base(message, innerException)
        {
            this.stackTrace = stackTrace;
            Source = source;
            HelpLink = helpLink;
        }

        public override string StackTrace
        {
            get { return stackTrace ?? base.StackTrace; }
        }
    }
}
