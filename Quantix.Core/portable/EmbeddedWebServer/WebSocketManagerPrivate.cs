/*
 * Exposes only the add and remove operations of a WebSocketManager through
 * IWebSocketManagerPrivate and forwards each call unchanged. The constructor casts the supplied
 * IWebSocketManager to the concrete WebSocketManager, so any other implementation fails there with
 * InvalidCastException.
 */
using com.ixberel.portable.application.framework;

namespace com.ixberel.portable.EmbeddedWebServer
{
    /// <summary>
    /// </summary>
    public class WebSocketManagerPrivate : IWebSocketManagerPrivate
    {
        public WebSocketManagerPrivate(IWebSocketManager webSocketManager)
        {
            this.webSocketManager = (WebSocketManager)webSocketManager;
        }

        protected WebSocketManager webSocketManager;

        public WebSocket AddNewConnection(ISimpleWebRequest webRequest)
        {
            return webSocketManager?.AddNewConnection(webRequest);
        }

        public bool RemoveWebSocket(IWebSocket webSocket)
        {
            return webSocketManager.RemoveWebSocket(webSocket);
        }
    }
}
