using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Principal;
using com.ixberel.portable.application.framework;

namespace com.ixberel.portable.EmbeddedWebServer
{
	/// <summary>
	/// An HTTP request read from a client connection.
	/// </summary>
	public class SimpleWebRequest : WebBase, ISimpleWebRequest, IDisposable
	{
        #region Field Members
        /// <summary>
        /// Hashmap of getparams.
        /// </summary>
        private Dictionary<string, string> getParams;

		/// <summary>
		/// Hashmap of header key,value pairs.
		/// </summary>
		private Dictionary<string, string> headerList;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        public SimpleWebRequest()
		{
			this.headerList = new Dictionary<string, string>();
			this.getParams = new Dictionary<string, string>();
			// Reset below clears this anyway; the parser decides keep-alive for each request.
			this.KeepAlive = false;
			this.Reset();
		}
        #endregion

        #region ISimpleWebRequest Members
        public Dictionary<string, string> GetParams
		{
			get { return this.getParams;}
			// Copies the entries, so the caller's dictionary is not kept. A null value throws, and
			// the old entries are already cleared by then.
			set
			{
				getParams.Clear();
				foreach (string key in value.Keys)
				{
					string tempVal = null;
					if (value.TryGetValue(key, out tempVal))
					{
						getParams.Add(key, tempVal);
					}
				}
			}
		}
		public TokenImpersonationLevel ImpersonationLevel { get; set; }
		/// <summary>
		/// Members that throw NotSupportedException must not be read by plugins or by logging.
		/// </summary>
		public bool AllowAutoRedirect { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public string AcceptLanguage { get; set; }
		public bool AllowReadStreamBuffering { get { throw new NotSupportedException(); } set{ throw new NotSupportedException(); } }
		public bool AllowWriteSteamBuffering { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public DecompressionMethods AutomaticDecompression { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            Reset();
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Reset known request parameters.
        /// </summary>
        public void Reset()
		{
			this.headerList.Clear();
			this.getParams.Clear();
			this.RequestType = EnumRequestType.GET;
			this.ParseResult = EnumHttpStatusCode.OK;
			this.UrlStrippedOfGetParams = string.Empty;
			this.RawUrl = string.Empty;
            // Set together with ContentLength below, because that getter parses this string.
            this.ContentLengthString = "0";
            this.ContentType = string.Empty;
			this.KeepAlive = false;
			this.SendChunked = false;
			this.IfModifiedSince = DateTime.MinValue;
			this.Date = DateTime.MinValue;
			this.Accept = string.Empty;
			this.AcceptCharset = string.Empty;
			this.AcceptEncoding = string.Empty;
			this.AcceptLanguage = string.Empty;
			this.Connection = string.Empty;
			this.ContentLength = 0;
			this.Expect = string.Empty;
			this.Host = string.Empty;
			// Defaults to HTTP/1.0 until the parser reads the request line, so 100 Continue is
			// sent only for requests parsed as 1.1.
			this.ProtocolVersion = ProtocolVersion10;
			this.Referer = string.Empty;
			this.SendChunked = false;
			this.TransferEncoding = string.Empty;
			this.IsParameterlessGet = false;
			this.IsRange = false;
			// -1 marks an absent bound; the file plugin treats an end of -1 as open-ended.
			this.RangeStart = -1;
			this.RangeEnd = -1;
			this.UserAgent = String.Empty;
		}

		#region Fields
		/// <summary>
		/// The web request type.
		/// </summary>
		public EnumRequestType RequestType { get; set; }

		/// <summary>
		/// If true don't close the connection after request.  
		/// </summary>
		public bool KeepAlive { get; set; }

		/// <summary>
		/// Http Protocol version requested.
		/// </summary>
		public Version ProtocolVersion { get; set; }

		/// <summary>
		/// Method for handling a backlog of information poorly supported over TCP e.g. No apparent Http header support for this.
		/// Not implemented in manual dispatch server.
		/// </summary>
		public bool SendChunked { get; set; }

		public bool SupportsCookieContainer { get { return false; } }

		// Http Header list.
		/// <summary>
		/// Http Request "Accept:"
		/// What the source was designed for.
		/// </summary>
		public string Accept { get; set; }

		/// <summary>
		/// Http Request "Accept-Charset:"
		/// Language sets supported by the User-Agent.
		/// </summary>
		public string AcceptCharset { get; set; }

		/// <summary>
		/// Http Request "Accept-Encoding:"
		/// Content codings supported by the User Agent.
		/// </summary>
		public string AcceptEncoding { get; set; }

		/// <summary>
		/// Http Request "Connection:"
		/// </summary>
		public string Connection { get; set; }

		/// <summary>
		/// Http Request GET Method contentlength header.
		/// </summary>
		public long ContentLength
		{
            // Throws if the header text is not an integer, so only set this string to values that
            // parse.
            get { return long.Parse(ContentLengthString); }
            set { ContentLengthString = value.ToString(); }
        }

        /// <summary>
        /// Http Request GET Method contentlength header.
        /// </summary>
        public string ContentLengthString { get; set; }

        /// <summary>
        /// Http Request "Content-Type:"
        /// </summary>
        public string ContentType { get; set; }

		/// <summary>
		/// Http Request "Host:"
		/// </summary>
		public string Host { get; set; }

		/// <summary>
		/// Http Request If-Modified-Since.  Conditional GET.
		/// </summary>
		public DateTime IfModifiedSince { get; set; }

		/// <summary>
		/// Http Request "Date:"
		/// The date and time the request was received.
		/// </summary>
		public DateTime Date { get; set; }

		/// <summary>
		/// Http Request "User-Agent:"
		/// </summary>
		public string UserAgent { get; set; }

		/// <summary>
		/// Http Request "Referer:"
		/// </summary>
		public string Referer { get; set; }

		/// <summary>
		/// The stream writer used for writing data in response to the client.
		/// </summary>
		public ImprovedStreamWriter OutputStreamWriter { get; set; }

		/// <summary>
		/// The stream reader used for reading the request.
		/// </summary>
		public ImprovedStreamReader InputStreamReader { get; set; }

		/// <summary>
		/// The URL stripped of get parameters.
		/// </summary>
		public string UrlStrippedOfGetParams { get; set; }

		public string RawUrl { get; set; }

		/// <summary>
		/// Entity tags of the anticipated response.
		/// </summary>
		public Dictionary<string, string> Headers
		{
			// The live dictionary is returned, so callers can change the request's headers
			// directly.
			get { return this.headerList; }
			set { 
				this.headerList.Clear();
				foreach (string key in value.Keys)
				{
					string val = null;
					if (value.TryGetValue(key, out val))
					{
						this.headerList.Add(key, val);
					}
				}
			}
		}

		/// <summary>
		/// A flag for whether or not the request had parameters or not.
		/// </summary>
		public bool IsParameterlessGet { get; set; }

		/// <summary>
		/// Web request explicit HTML Response "Expect:" expectation.
		/// </summary>
		public string Expect { get; set; }

		/// <summary>
		/// Transfer-Encoding status of the request.
		/// </summary>
		public string TransferEncoding { get; set; }
		#endregion

		#region Explicit Interface Implementations
		/// <summary>
		/// Used through the interface; unlike the public setter it adds pairs straight in and
		/// throws on duplicate keys.
		/// </summary>
		Dictionary<string, string> ISimpleWebRequest.GetParams
		{
			get 
			{
				return getParams;
			}
			set
			{
				getParams.Clear();
				foreach (KeyValuePair<string, string> pair in value)
				{
					getParams.Add(pair.Key, pair.Value);
				}
			}
		}
        #endregion

        #region Range
        public bool IsRange { get; set; }
        public long RangeStart { get; set; }
        public long RangeEnd { get; set; }
        #endregion

        #region WebBase explicit interface
        public void ClearHeaderList()
		{
			this.headerList.Clear();
			this.Accept = string.Empty;
			this.Connection = string.Empty;
			this.Host = string.Empty;
			this.ContentType = string.Empty;
			this.UserAgent = string.Empty;
			this.Referer = string.Empty;
			// Unlike Reset, which sets Date to MinValue, this sets it to the current time and also
			// clears the WebSocket fields that Reset leaves alone.
			this.Date = DateTime.Now;
			this.Upgrade = string.Empty;
			this.WebSocketKey = string.Empty;
			this.WebSocketProtocol = string.Empty;
			this.WebSocketVersion = string.Empty;
		}

		/// <summary>
		/// The parse result enumeration.
		/// </summary>
		public EnumHttpStatusCode ParseResult { get; set; }

		/// <summary>
		/// To upgrade to a web socket.
		/// </summary>
		public string Upgrade { get; set; }

		/// <summary>
		/// The Websocket key.
		/// </summary>
		public string WebSocketKey { get; set; }

		/// <summary>
		/// The Websocket version.
		/// </summary>
		public string WebSocketVersion { get; set; }

		/// <summary>
		/// The Websocket protocol.
		/// </summary>
		public string WebSocketProtocol { get; set; }
        #endregion

        #region Unsupported Members
		public string ConnectionGroupName { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public int MaximumAutomaticRedirections { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public int MaximumResponseHeadersLength { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public string MediaType { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		bool ISimpleWebRequest.AllowReadStreamBuffering { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		bool ISimpleWebRequest.AllowWriteSteamBuffering { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		DecompressionMethods ISimpleWebRequest.AutomaticDecompression { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		TokenImpersonationLevel ISimpleWebRequest.ImpersonationLevel { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public Delegate ContinueDelegate { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public int ContinueTimeout { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public CookieContainer CookieContainer { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public ICredentials Credentials { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public int DefaultMaximumErrorResponseLength { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public bool HaveResponse { get { throw new NotSupportedException(); } }

		public object InitializeLifetimeService()
		{
			throw new NotSupportedException();
		}
        #endregion
        #endregion
	}
}
