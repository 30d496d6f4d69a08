using System;

namespace com.ixberel.portable
{
    /// <summary>
    /// The process-wide logger. Every message goes to the OnMessage handlers as text; calls may
    /// come from any thread and reach the handlers one at a time.
    /// </summary>
    public class Logger : ILogger
    {
        private static readonly Logger instance = new Logger();
        private readonly object sync = new object();

        private Logger()
        {
        }

        public static ILogger Instance
        {
            get { return instance; }
        }

        public event OnMessageHandler OnMessage;

        public void LogMessage(string message)
        {
            lock (sync)
            {
                OnMessage?.Invoke(message);
            }
        }

        public void LogException(Exception e)
        {
            LogMessage(e.ToString());
        }
    }
}
