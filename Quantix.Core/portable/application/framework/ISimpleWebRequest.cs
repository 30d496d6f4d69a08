/*
 * Declares one mutable request object that handlers of the ProcessHttpRequest delegates receive:
 * it carries HttpWebRequest-style header and transport settings, URL, query and header data in
 * string dictionaries, byte range fields, a status result, and WebSocket handshake values. Every
 * member is settable except HaveResponse and SupportsCookieContainer, so one instance can be
 * refilled in place, with Reset and ClearHeaderList as its clearing operations.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Principal;

namespace com.ixberel.portable.application.framework
{
    public interface ISimpleWebRequest
    {
        #region Http Request methods and properties

        string Accept { get; set; }
        string AcceptCharset { get; set; }
        string AcceptEncoding { get; set; }
        string AcceptLanguage { get; set; }
        bool AllowReadStreamBuffering { get; set; }
        bool AllowWriteSteamBuffering { get; set; }
        DecompressionMethods AutomaticDecompression { get; set; }
        string Connection { get; set; }
        string ConnectionGroupName { get; set; }
        /// <summary>
        /// Content length appears both as text here and as a long below; the interface itself does
        /// not tie the two together.
        /// </summary>
        string ContentLengthString { get; set; }
        long ContentLength { get; set; }
        string ContentType { get; set; }
        Delegate ContinueDelegate { get; set; }
        int ContinueTimeout { get; set; }
        CookieContainer CookieContainer { get; set; }
        ICredentials Credentials { get; set; }
        DateTime Date { get; set; }
        int DefaultMaximumErrorResponseLength { get; set; }
        string Expect { get; set; }
        bool HaveResponse { get; }
        string Host { get; set; }
        DateTime IfModifiedSince { get; set; }
        TokenImpersonationLevel ImpersonationLevel { get; set; }
        bool KeepAlive { get; set; }
        int MaximumAutomaticRedirections { get; set; }
        int MaximumResponseHeadersLength { get; set; }
        string MediaType { get; set; }

        Version ProtocolVersion { get; set; }
        string Referer { get; set; }
        bool SendChunked { get; set; }
        bool SupportsCookieContainer { get; }
        string TransferEncoding { get; set; }
        string UserAgent { get; set; }

        ImprovedStreamWriter OutputStreamWriter { get; set; }
        ImprovedStreamReader InputStreamReader { get; set; }

        #endregion

        #region WebInterface added methods and properties

        EnumRequestType RequestType { get; set; }
        string RawUrl { get; set; }
        string UrlStrippedOfGetParams { get; set; }
        /// <summary>
        /// GetParams and Headers are plain Dictionary&lt;string, string&gt;, so each key maps to a
        /// single value and a repeated name cannot keep both values.
        /// </summary>
        Dictionary<string, string> GetParams { get; set; }
        Dictionary<string, string> Headers { get; set; }
        bool IsParameterlessGet { get; set; }
        bool IsRange { get; set; }
        long RangeStart { get; set; }
        long RangeEnd { get; set; }
        void Reset();
        void ClearHeaderList();
        /// <summary>
        /// ParseResult uses EnumHttpStatusCode, the same type both ProcessHttpRequest delegates
        /// return.
        /// </summary>
        EnumHttpStatusCode ParseResult { get; set; }

        #endregion

        #region Web Sockets support
        
        /// <summary>
        /// Handshake values for a WebSocket upgrade, kept beside the HTTP fields on the same
        /// object.
        /// </summary>
        string Upgrade { get; set; }
        string WebSocketKey { get; set; }
        string WebSocketVersion { get; set; }
        string WebSocketProtocol { get; set; }

        #endregion
    }
}
