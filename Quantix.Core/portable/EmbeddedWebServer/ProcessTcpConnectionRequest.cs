/*
 * Reads HTTP requests one after another from a single accepted TCP connection and answers each.
 * Process wraps the socket's streams in a reader and writer stored on one reused request object,
 * then loops: reset, parse, and act on the parse result. A normal request goes to the first plugin
 * in list order that accepts it, or gets a 404 if none does; a websocket upgrade hands the
 * connection to the web socket manager until it finishes. The loop ends on any non-OK result, when
 * keep-alive is off, on cancellation, or when the input stream reports it cannot be written.
 */
using com.ixberel.portable.application.framework;
using com.ixberel.portable.http;
using com.ixberel.portable.sockets;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;

namespace com.ixberel.portable.EmbeddedWebServer
{

	/// <summary>
	/// Processes the HTTP requests arriving on an accepted TCP connection.
	/// </summary>
	public class ProcessTcpConnectionRequest : WebProcessorBase, IProcessTcpConnectionRequest, IDisposable
	{
		/// <summary>
		/// List order matters: the first plugin whose RequestCanBeProcessedByThisPlugin returns
		/// true handles the request.
		/// </summary>
		private readonly IList<IPlugin> plugins;
		private readonly ITcpClientSocket tcpClient;
		/// <summary>
		/// The same token is passed to the parser, every plugin and the web socket reader, so
		/// cancelling it stops them all.
		/// </summary>
		private CancellationToken cancellationToken;
		private readonly ICryptoManager cryptoManager;
		private readonly IWebSocketManagerPrivate webSocketManager;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="plugins">The list of instantiated plugins.</param>
		/// <param name="tcpClient">The TCP socket.</param>
		/// <param name="cancellationToken">The cancellation token for the processor to evaluate.</param>
		/// <param name="cryptoManager">Performs mathematical computations on data e.g. SHA1</param>
		/// <param name="webSocketManager">Manages web sockets connections.</param>
		public ProcessTcpConnectionRequest(IList<IPlugin> plugins, ITcpClientSocket tcpClient
			, CancellationToken cancellationToken
			, ICryptoManager cryptoManager
		    , IWebSocketManagerPrivate webSocketManager)
		{
			this.plugins = plugins;
			this.tcpClient = tcpClient;
			this.cancellationToken = cancellationToken;
			this.cryptoManager = cryptoManager;
			this.webSocketManager = webSocketManager;
		}
        #region IDisposable Members
        /// <summary>
        /// Holds nothing to release; the streams are disposed by the using blocks in Process.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion
        #region IProcessTcpConnectionRequest Members
        public void Process()
		{
			// The nested usings dispose the writer, the reader and then the request object when
			// the loop ends or an exception escapes.
			using (SimpleWebRequest simpleWebRequest = new SimpleWebRequest())
			{
				using (ImprovedStreamReader tcpStreamReader = new ImprovedStreamReader(tcpClient.InputStream))
				{
					simpleWebRequest.InputStreamReader = tcpStreamReader;
					using (ImprovedStreamWriter tcpStreamWriter = new ImprovedStreamWriter(tcpClient.OutputStream))
					{
						simpleWebRequest.OutputStreamWriter = tcpStreamWriter;
						EnumHttpStatusCode parseResult = EnumHttpStatusCode.OK;
						WebRequestParser webRequestParser = new WebRequestParser();
						// Set true so the loop runs at least once; Reset clears it each pass, so
						// another pass happens only if parsing sets it again.
						simpleWebRequest.KeepAlive = true;

						while ((parseResult == EnumHttpStatusCode.OK) && simpleWebRequest.KeepAlive && !cancellationToken.IsCancellationRequested && tcpStreamReader.BaseStream.CanWrite)
						{
							simpleWebRequest.Reset();
                            webRequestParser.ParseRequest(simpleWebRequest, cancellationToken);
							parseResult = simpleWebRequest.ParseResult;
							// After cancellation nothing is written back, even for a parsed
							// request.
							if (!this.cancellationToken.IsCancellationRequested)
							{
								switch (parseResult)
								{
									// No response is sent, and since the result is not OK the loop
									// ends.
									case EnumHttpStatusCode.RequestTimeout:
										break;
									case EnumHttpStatusCode.SwitchingProtocols:
										// Only paths starting with "/av.ews.ws/" in any letter
										// case may upgrade; any other path gets a 400 Bad Request.
										if (simpleWebRequest.UrlStrippedOfGetParams.ToLower().StartsWith("/av.ews.ws/"))
										{
											if (Convert.ToInt32(simpleWebRequest.WebSocketVersion) >= 13)
											{
												this.WriteUpgradeToWebSocketResponse(simpleWebRequest, this.ComputeSocketAcceptString(simpleWebRequest.WebSocketKey));
												WebSocket ws = this.webSocketManager.AddNewConnection(simpleWebRequest);
												ws.ReadMessages(this.cancellationToken);
												this.webSocketManager.RemoveWebSocket(ws);
												simpleWebRequest.KeepAlive = false;
												// Resetting to OK with KeepAlive false ends the loop
												// without writing a failure response.
												parseResult = EnumHttpStatusCode.OK;
											}
											else
											{
												// The result stays SwitchingProtocols, so this
												// response is the last one on the connection.
												this.WriteWebSocketUpgradeNeededResponse(simpleWebRequest);
											}
										}
										else
										{
											parseResult = EnumHttpStatusCode.BadRequest;
											WriteFailureHeaderAndBody(parseResult, simpleWebRequest.OutputStreamWriter);
										}
										break;
									case EnumHttpStatusCode.OK:
										// Answering 100 Continue before a plugin runs lets an
										// HTTP/1.1 client go on to send its body.
										if (simpleWebRequest.ProtocolVersion >= WebBase.ProtocolVersion11 && simpleWebRequest.Expect.Contains("100-continue"))
										{
											this.WriteContinueResponse(simpleWebRequest);
										}

									    bool wasProcessed = false;
									    foreach (IPlugin plugin in plugins)
									    {
									        if (plugin.RequestCanBeProcessedByThisPlugin(simpleWebRequest))
									        {
									            wasProcessed = true;
									            // The returned status is not used; the plugin writes
									            // its own response, including failure responses as
									            // the local file plugin does.
									            plugin.ProcessRequest(simpleWebRequest, cancellationToken);
									            break;
									        }
									    }
										if (!wasProcessed)
										{
											parseResult = EnumHttpStatusCode.NotFound;
											WriteFailureHeaderAndBody(parseResult, simpleWebRequest.OutputStreamWriter);
										}
										break;
									default:
										// Every other parse status gets its own failure response,
										// and the loop then ends.
										WriteFailureHeaderAndBody(parseResult, simpleWebRequest.OutputStreamWriter);
										break;
								}
							}
						}
					}
				}
			}
		}
        #endregion

        #region Protected Helpers
        /// <summary>
        /// Write 100 continue response.
        /// </summary>
        /// <param name="simpleWebRequest">The simpleWebRequest.</param>
        protected void WriteContinueResponse(ISimpleWebRequest simpleWebRequest)
		{
			ImprovedStreamWriter outStream = simpleWebRequest.OutputStreamWriter;
			if (outStream != null)
			{
				// Nothing is written when there is no writer or its stream cannot be written.
				if (outStream.BaseStream.CanWrite)
				{
					outStream.WriteLine(@"HTTP/1.1 100 Continue");
					// The empty line ends the interim response's header block.
					outStream.WriteLine(string.Empty, true);
				}
			}
		}

		/// <summary>
		/// Compute Socket Accept String.
		/// </summary>
		/// <param name="secWebSocketKey">The Sec-WebSocket-Key from Client's handshake request</param>
		/// <returns>The base64 encoded SHA-1 of the concatenation of the Sec-WebSocket-Key and the guid.</returns>
		protected string ComputeSocketAcceptString(string secWebSocketKey)
		{
			// Concatenate
			string concatenatedString = secWebSocketKey + @"258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

			// Convert to byte array
			byte[] octets = Encoding.UTF8.GetBytes(concatenatedString);

			// Sha1 the octets.
			// Base64 encode the SHA1 digest.
			return Convert.ToBase64String(this.cryptoManager.GetNewSha1().ComputeHash(octets));
		}
        #endregion
    }
}
