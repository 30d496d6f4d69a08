/*
 * Publishes WebSocket events through OnRaiseWebSocketEvent, derives ids from a base URL and
 * protocol, and sends text or bytes to the socket an id names.
 */
using System;

namespace com.ixberel.portable.application.framework
{
    public interface IWebSocketManager
    {
        event EventHandler<WebSocketEventArgs> WebSocketEvent;
        
        void OnRaiseWebSocketEvent(WebSocketEventArgs e);

        string GetId(string baseUrl, string protocol);
        IWebSocket GetWebSocket(string id);

        bool SendWebSocketMessage(string id, string message);
        bool SendWebSocketMessageBytes(string id, byte[] dataBytes);
    }
}
