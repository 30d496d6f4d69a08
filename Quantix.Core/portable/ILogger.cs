/*
 * Declares logging of messages and exceptions, plus an event that passes message strings to
 * subscribers.
 */
using System;

namespace com.ixberel.portable
{
    public delegate void OnMessageHandler(string message);
    public interface ILogger
    {
        void LogMessage(string message);
        void LogException(Exception e);

        event OnMessageHandler OnMessage;
    }
}
