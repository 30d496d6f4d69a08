using System;
using com.ixberel.portable.application.framework;

namespace com.ixberel.portable.EmbeddedWebServer
{
    /// <summary>
    /// </summary>
    public abstract class WebSocketBase
    {
        private static readonly object idLock = new object();

        public static string ComputeId(ISimpleWebRequest webRequest)
        {
            lock (idLock)
            {
                // web socket id strips out the base path of /av.ews.ws/ and /
                string baseUrl = webRequest.UrlStrippedOfGetParams.Replace(WebSocket.EWS_WEBSOCKET_BASE, "/");
                // A missing or empty protocol falls back to PROTOCOL_DEFAULT, so such requests
                // share one id per path.
                string protocol = string.IsNullOrEmpty(webRequest.WebSocketProtocol) ? WebSocket.PROTOCOL_DEFAULT : webRequest.WebSocketProtocol;
                return ComputeId(baseUrl, protocol);
            }
        }

        public static string ComputeId(string baseUrl, string protocol)
        {
            lock (idLock)
            {
                return baseUrl + protocol;
            }
        }

        /// <summary>
        /// Returns a hash code for this string like Java and TypeScript implement it.
        /// </summary>
        /// <returns> A hash code for this string. </returns>
        protected int ComputeTypeScriptHashCode(string s)
        {
            // Empty input returns 0; null input throws when enumerated.
            int hash = 0;
            string str = s;
            foreach (char item in str)
            {
                // Same as hash * 31 + char, wrapping on int overflow; for "ab": 97 * 31 + 98 =
                // 3105.
                hash = ((hash << 5) - hash) + item;
                hash &= hash;
            }

            return hash;
        }


    }
}
