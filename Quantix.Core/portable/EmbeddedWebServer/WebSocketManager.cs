/*
 * Keeps open WebSocket connections in a concurrent dictionary keyed by id, sends text or bytes to
 * one connection by id, and raises WebSocketEvent on open and close. AddNewConnection runs under a
 * lock on the instance and drops any entry under the request's computed id before adding the new
 * socket. RemoveWebSocket matches both the id and the exact socket instance before removing
 * anything.
 */
using System;
using System.Collections.Concurrent;
using na = System.Net;
using com.ixberel.portable.application.framework;

namespace com.ixberel.portable.EmbeddedWebServer
{
    /// <summary>
    /// </summary>
    public class WebSocketManager : IWebSocketManager
    {
        public WebSocketManager()
        {
            connections = new ConcurrentDictionary<string, IWebSocket>();
        }

        protected ConcurrentDictionary<string, IWebSocket> connections;

        public event EventHandler<WebSocketEventArgs> WebSocketEvent;

        public void OnRaiseWebSocketEvent(WebSocketEventArgs e)
        {
            lock (this)
            {
                WebSocketEvent?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Uses the same concatenation as WebSocketBase.ComputeId: "/chat/" and "json" give
        /// "/chat/json".
        /// </summary>
        public string GetId(string baseUrl, string protocol)
        {
            return baseUrl + protocol;
        }

        public IWebSocket GetWebSocket(string id)
        {
            IWebSocket returned;
            // An unknown id yields null, which both send methods turn into false.
            return connections.TryGetValue(id, out returned) ? returned : null;
        }

        public bool SendWebSocketMessage(string id, string message)
        {
            IWebSocket returned = GetWebSocket(id);
            if (returned != null)
            {
                // True only means a socket was found and handed the message; delivery is not
                // confirmed here.
                returned.Send(message);

                return true;
            }

            return false;
        }

        public bool SendWebSocketMessageBytes(string id, byte[] dataBytes)
        {
            IWebSocket returned = GetWebSocket(id);
            if (returned != null)
            {
                returned.SendBytes(dataBytes);

                return true;
            }

            return false;
        }

        public WebSocket AddNewConnection(ISimpleWebRequest webRequest)
        {
            lock (this)
            {
                WebSocket returned = null;
                returned = new WebSocket(webRequest, this);

                // remove existing web socket of same id
                string id = WebSocketBase.ComputeId(webRequest);
                IWebSocket removing;
                // The displaced socket is only dropped from the dictionary; nothing here closes it
                // or raises a Close event for it.
                connections.TryRemove(id, out removing);

                // add this web socket
                connections.TryAdd(returned.Id, returned);
                OnRaiseWebSocketEvent(new WebSocketEventArgs(EnumWsMessageType.Open, returned.Url, returned.Protocol, returned.Id, null, null));

                return returned;
            }
        }

        public bool RemoveWebSocket(IWebSocket webSocket)
        {
            // A socket replaced by a reconnect under the same id no longer owns that id.
            if (connections.TryRemove(new System.Collections.Generic.KeyValuePair<string, IWebSocket>(webSocket.Id, webSocket)))
            {

                // Close is raised only by the call that actually removed the pair, so removing the
                // same socket twice raises it once.
                OnRaiseWebSocketEvent(new WebSocketEventArgs(EnumWsMessageType.Close, webSocket.Url, webSocket.Protocol, webSocket.Id, null, null));

                return true;
            }

            return false;
        }
    }
}
