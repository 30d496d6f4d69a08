/*
 * Subscribes a handler to the shared Logger, logs a message and an exception, and checks both
 * arrive as strings, the exception's with its type name and message.
 */
using com.ixberel.portable;
using System;
using System.Collections.Generic;
using Xunit;

namespace Quantix.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void MessagesAndExceptionsReachTheHandlersAsText()
        {
            var received = new List<string>();
            OnMessageHandler handler = message => { lock (received) received.Add(message); };
            Logger.Instance.OnMessage += handler;
            try
            {
                Logger.Instance.LogMessage("radio open");
                Logger.Instance.LogException(new InvalidOperationException("port busy"));
            }
            finally
            {
                // The handler is removed in finally, so the singleton keeps no reference to this
                // test's list afterwards.
                Logger.Instance.OnMessage -= handler;
            }

            lock (received)
            {
                Assert.Contains("radio open", received);
                Assert.Contains(received, m => m.Contains("InvalidOperationException") && m.Contains("port busy"));
            }
        }
    }
}
