/*
 * Builds raw HTTP/1.1 responses directly on an ImprovedStreamWriter for subclasses that handle web
 * requests, and maps URL file extensions to MIME content types. Each response-level writer sends a
 * status line, then header lines through small shared helpers, then the blank line that ends the
 * header block. After that the caller writes any body, except for failure responses, which carry
 * their own small HTML page. Every response-level writer catches all exceptions and logs them
 * through Logger.Instance, so its caller never learns whether the client received anything. The
 * extension table is a static dictionary shared by all instances; the first constructor call fills
 * it, and GetContentTypeFromUrlExtension only reads it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace com.ixberel.portable.application.framework
{
    /// <summary>
    /// Abstract layer over WebBase. The unqualified constants used below, such as the status lines,
    /// connection headers, server id, CMD and CONTENT_TYPE_TEXT_HTML, are inherited through that
    /// chain. Subclasses call the protected writers while handling a request.
    /// </summary>
    public abstract class WebProcessorBase : WebBase
    {
        /// <summary>
        /// Written as the first line of every HTML page that WriteFailureHeaderAndBody builds. Its
        /// characters count toward that response's Content-Length.
        /// </summary>
        protected const string HTTP_DOCTYPE_HEADER = "<!DOCTYPE HTML PUBLIC \" -//IETF//DTD HTML 2.0//EN\">";
        /// <summary>
        /// WriteFailureHeaderAndBody appends these markup pieces one per line, in document order.
        /// Each AppendLine adds a newline that is also counted in the page length, so editing any
        /// of these texts changes the advertised Content-Length with no separate update.
        /// </summary>
        protected const string HTML_OPENING_TAG = "<html>";
        protected const string HTML_CLOSING_TAG = "</html>";
        protected const string HEAD_OPENING_TAG = "<head>";
        protected const string HEAD_CLOSING_TAG = "</head>";
        protected const string TITLE_OPENING_TAG = "<title>";
        protected const string TITLE_CLOSING_TAG = "</title>";
        protected const string BODY_OPENING_TAG = "<body>";
        protected const string BODY_CLOSING_TAG = "</body>";

        /// <summary>
        /// Returned by GetFailureResponseTitle. Each text serves twice: as the HTML title, and
        /// after the prefix "HTTP/1.1 " as the status line itself. The leading number is therefore
        /// the code the client actually receives; for example TITLE_404 yields "HTTP/1.1 404 Not
        /// Found".
        /// </summary>
        protected const string TITLE_301 = "301 Moved Permanently";
        protected const string TITLE_302 = "302 Found";
        protected const string TITLE_303 = "303 See Other";
        protected const string TITLE_304 = "304 Not Modified";
        protected const string TITLE_400 = "400 Bad Request";
        protected const string TITLE_403 = "403 Forbidden";
        protected const string TITLE_404 = "404 Not Found";
        protected const string TITLE_405 = "405 Method Not Allowed";
        protected const string TITLE_408 = "408 Request Timeout";
        protected const string TITLE_414 = "414 URI Too Long";
        protected const string TITLE_500 = "500 Internal Error";
        protected const string TITLE_501 = "501 Method Not Implemented";

        /// <summary>
        /// Composite format strings that string.Format fills with the URL as argument {0}. Any
        /// literal brace added to one of these texts must be doubled, or string.Format throws a
        /// FormatException while the response is being built.
        /// </summary>
        protected const string BODY_301 = "<p>This and all future requests should be directed to: {0}</p>";
        protected const string BODY_302 = "<p>Url redirection being performed: {0}</p>";
        protected const string BODY_303 = "<p>The response to the request can be found under another URI using a HTTP_METHOD_GET method: {0}</p>";
        protected const string BODY_304 = "<p>The resource has not been modified since the version specified by the request headers for url: {0}</p>";
        protected const string BODY_400 = "<p>The server cannot process the request due to client error for url: {0}</p>";
        protected const string BODY_403 = "<p>The requested resource cannot be accessed by this client for url: {0}</p>";
        protected const string BODY_404 = "<p>The requested resource could not be found for url: {0}</p>";
        protected const string BODY_405 = "<p>This requested method is not allowed for url: {0}</p>";
        protected const string BODY_408 = "<p>The client did not produce a request in the time allotted for url: {0}</p>";
        protected const string BODY_414 = "<p>The supplied URI is too long: {0}</p>";
        protected const string BODY_500 = "<p>Internal Error for url: {0}</p>";
        protected const string BODY_501 = "<p>Method Not Implemented for url: {0}</p>";
        /// <summary>
        /// Static, so every instance shares it. It stays null until the first constructor call
        /// fills it and is only read afterwards. Keys are lower-case extensions without the dot,
        /// and the dictionary's default comparer makes lookups case-sensitive.
        /// </summary>
        protected static Dictionary<string, string> FileExtensionToMimeTypeLookupTable;
        /// <summary>
        /// Created lazily on first construction and used only to serialize the building of the
        /// lookup table.
        /// </summary>
        protected static object MimeLookupTableLock;

        /// <summary>
        /// Every construction calls the table builder, but only a call that still finds the table
        /// null does any work; later instances reuse the same dictionary.
        /// </summary>
        protected WebProcessorBase()
            : base()
        {
            ConditionallyConstructMimeLookupTable();
        }

        /// <summary>
        /// Maps a status code to the text used for both the page title and the status line. OK
        /// returns the bare word with no numeric code. Any enum value without a case throws
        /// NotImplementedException, so a newly supported code needs a case here and a matching one
        /// in GetFailureResponseBody.
        /// </summary>
        protected string GetFailureResponseTitle(EnumHttpStatusCode responseCode)
        {
            switch (responseCode)
            {
                case EnumHttpStatusCode.OK:
                    return "OK";
                case EnumHttpStatusCode.ERROR_MOVED_PERMANENTLY:
                    return TITLE_301;
                case EnumHttpStatusCode.ERROR_FOUND:
                    return TITLE_302;
                case EnumHttpStatusCode.ERROR_SEE_OTHER:
                    return TITLE_303;
                case EnumHttpStatusCode.ERROR_NOT_MODIFIED:
                    return TITLE_304;
                case EnumHttpStatusCode.ERROR_BAD_REQUEST:
                    return TITLE_400;
                case EnumHttpStatusCode.ERROR_FORBIDDEN:
                    return TITLE_403;
                case EnumHttpStatusCode.ERROR_NOT_FOUND:
                    return TITLE_404;
                case EnumHttpStatusCode.ERROR_METHOD_NOT_ALLOWED:
                    return TITLE_405;
                case EnumHttpStatusCode.ERROR_REQUEST_TIMEOUT:
                    return TITLE_408;
                case EnumHttpStatusCode.ERROR_URI_TOO_LONG:
                    return TITLE_414;
                case EnumHttpStatusCode.ERROR_INTERNAL:
                    return TITLE_500;
                case EnumHttpStatusCode.ERROR_METHOD_NOT_IMPLEMENTED:
                    return TITLE_501;
                // Inside WriteFailureHeaderAndBody this exception is caught and logged before any
                // byte reaches the stream, because the title is first needed while the HTML buffer
                // is still being built.
                default:
                    throw new NotImplementedException("Reponse code " + responseCode + " not implemented.");
            }
        }

        /// <summary>
        /// Produces the paragraph shown in a failure page by formatting the matching BODY_ template
        /// with rawUrl. A null rawUrl formats as an empty string. The case list mirrors
        /// GetFailureResponseTitle and must stay in step with it, or one method throws for a code
        /// the other accepts.
        /// </summary>
        protected string GetFailureResponseBody(EnumHttpStatusCode responseCode, string rawUrl)
        {
            switch (responseCode)
            {
                // For OK the body is just the word, with no template and no URL.
                case EnumHttpStatusCode.OK:
                    return "OK";
                case EnumHttpStatusCode.ERROR_MOVED_PERMANENTLY:
                    return string.Format(BODY_301, rawUrl);
                case EnumHttpStatusCode.ERROR_FOUND:
                    return string.Format(BODY_302, rawUrl);
                case EnumHttpStatusCode.ERROR_SEE_OTHER:
                    return string.Format(BODY_303, rawUrl);
                case EnumHttpStatusCode.ERROR_NOT_MODIFIED:
                    return string.Format(BODY_304, rawUrl);
                case EnumHttpStatusCode.ERROR_BAD_REQUEST:
                    return string.Format(BODY_400, rawUrl);
                case EnumHttpStatusCode.ERROR_FORBIDDEN:
                    return string.Format(BODY_403, rawUrl);
                case EnumHttpStatusCode.ERROR_NOT_FOUND:
                    return string.Format(BODY_404, rawUrl);
                case EnumHttpStatusCode.ERROR_METHOD_NOT_ALLOWED:
                    return string.Format(BODY_405, rawUrl);
                case EnumHttpStatusCode.ERROR_REQUEST_TIMEOUT:
                    return string.Format(BODY_408, rawUrl);
                case EnumHttpStatusCode.ERROR_URI_TOO_LONG:
                    return string.Format(BODY_414, rawUrl);
                case EnumHttpStatusCode.ERROR_INTERNAL:
                    return string.Format(BODY_500, rawUrl);
                case EnumHttpStatusCode.ERROR_METHOD_NOT_IMPLEMENTED:
                    return string.Format(BODY_501, rawUrl);
                default:
                    throw new NotImplementedException("Reponse code " + responseCode + " not implemented.");
            }
        }

        /// <summary>
        /// Sends a complete failure response: status line, headers, the blank separator line and a
        /// small HTML page. The page is assembled into a string first so its length is known before
        /// Content-Length is written. The connection line is HTTP_HEADER_CONNECTION_CLOSE rather
        /// than a keep-alive line. A null writer fails with an exception that the catch block logs.
        /// </summary>
        protected void WriteFailureHeaderAndBody(EnumHttpStatusCode responseCodeToBeSentToClient, ImprovedStreamWriter outputStreamWriter)
        {
            try
            {
                // The page is built before anything is written. An unknown status code therefore
                // throws from GetFailureResponseTitle at this stage, and the catch block logs it
                // while the client has received nothing, rather than a half-written header.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(HTTP_DOCTYPE_HEADER);
                sb.AppendLine(HTML_OPENING_TAG);
                sb.AppendLine(HEAD_OPENING_TAG);
                sb.AppendLine(TITLE_OPENING_TAG);
                // GetFailureResponseTitle runs twice, here and for the status line below; both
                // calls return the same text for the same code, so the title and the status always
                // agree.
                sb.AppendLine(GetFailureResponseTitle(responseCodeToBeSentToClient));
                sb.AppendLine(TITLE_CLOSING_TAG);
                sb.AppendLine(HEAD_CLOSING_TAG);
                sb.AppendLine(BODY_OPENING_TAG);
                // An empty URL is passed, so the formatted sentence ends right after its colon.
                // For a 404 the line reads "<p>The requested resource could not be found for url:
                // </p>".
                sb.AppendLine(GetFailureResponseBody(responseCodeToBeSentToClient, ""));
                sb.AppendLine(BODY_CLOSING_TAG);
                sb.AppendLine(HTML_CLOSING_TAG);
                // Snapshot of the whole page. Its Length, newlines included, is the number of
                // characters announced in Content-Length further down.
                string buffer = sb.ToString();

                // The title doubles as the status text, so ERROR_INTERNAL produces the status line
                // "HTTP/1.1 500 Internal Error".
                outputStreamWriter.WriteLine("HTTP/1.1 " + GetFailureResponseTitle(responseCodeToBeSentToClient), false); // Version, full response code

                // The headers here come in a different order than in the success writers. HTTP
                // gives no meaning to the order of differently named headers, so either order is
                // valid.
                WriteCorsHeaders(outputStreamWriter);
                WriteDate(outputStreamWriter);
                WriteServerId(outputStreamWriter);
                // "identity" declares that the body is sent without any content coding, matching
                // the plain string written at the end.
                WriteContentEncodingHeader(outputStreamWriter);
                // Taken from buffer.Length, so the value always tracks the page built above;
                // editing the page markup needs no manual length change.
                outputStreamWriter.WriteLine("Content-Length: " + buffer.Length, false);
                outputStreamWriter.WriteLine(HTTP_HEADER_CONNECTION_CLOSE, false);
                // Every character of the page comes from the fixed ASCII constants above, all of
                // which fit the declared ISO-8859-1 charset.
                outputStreamWriter.WriteLine("Content-Type: text/html; charset=iso-8859-1", false);
                // The empty line ends the header block. Everything written after it is the body,
                // which the client measures against Content-Length.
                outputStreamWriter.WriteLine("", false);

                // The body goes out last, in one call, after the header block is complete.
                outputStreamWriter.Write(buffer, true);
            }
            catch (Exception e)
            {
                // Any failure ends here, including a closed stream or a null writer. It is logged
                // and the method returns normally, so the caller cannot tell whether the client
                // received the error page.
                Logger.Instance.LogException(e);
            }
        }

        /// <summary>
        /// Writes a 200 response with keep-alive, the CORS permission headers, no-cache headers and
        /// an explicitly empty text/plain body. Unlike the checked success writers, it does not
        /// test the stream first. A null writer fails with an exception that the catch block logs.
        /// </summary>
        protected void WriteOptionsHeader(ImprovedStreamWriter outputStreamWriter)
        {
            try
            {
                outputStreamWriter.WriteLine(HTTP_RESPONSE_VERSION_1_1_OK, true);
                WriteDate(outputStreamWriter);
                WriteServerId(outputStreamWriter);
                WriteCorsHeaders(outputStreamWriter);
                WriteContentEncodingHeader(outputStreamWriter);
                WriteNoCacheHeaders(outputStreamWriter);
                WriteKeepAlive(outputStreamWriter, true);
                
                // A zero length tells the client the response ends at the blank line, so the next
                // bytes on the kept-alive connection belong to the next response.
                WriteContentLength(outputStreamWriter, "0");
                // Written directly rather than through WriteContentType, so this header is present
                // on every response from this method.
                outputStreamWriter.WriteLine("Content-Type: text/plain");

                outputStreamWriter.WriteLine("", true);
            }
            catch (Exception e)
            {
                Logger.Instance.LogException(e);
            }
        }
        
        /// <summary>
        /// Keep-alive form of the success header: it delegates with keepAlive set to true.
        /// contentLength is copied verbatim into the header, so the caller must then write exactly
        /// that many body bytes. A null or empty contentType leaves the Content-Type line out.
        /// </summary>
        protected void WriteSuccessHeader(ImprovedStreamWriter outputStreamWriter, string contentLength, string contentType)
        {
            WriteSucessHeaderAndHandleConnection(outputStreamWriter, contentLength, contentType, true);
        }

        /// <summary>
        /// A 200 with an empty body that keeps the connection alive.
        /// </summary>
        protected void WriteSuccessHeader(ImprovedStreamWriter outputStreamWriter)
        {
            // "0" announces an empty body, and the null type suppresses the Content-Type line.
            WriteSuccessHeader(outputStreamWriter, "0", null);
        }

        /// <summary>
        /// Writes the headers of a 206 partial-content reply; the caller then writes only the
        /// selected bytes. range must be the "first-last" span, fullLength the size of the whole
        /// resource, and contentLength the size of the span. For example, range "0-499" of a
        /// 2000-byte file needs contentLength "500" and produces "Content-Range: bytes 0-499/2000".
        /// </summary>
        protected void WriteRangeResponseHeader(ImprovedStreamWriter outputStreamWriter, string range, string contentLength, string fullLength, string contentType)
        {
            try
            {
                // This guard is shared by the checked writers. A null writer, or one whose stream
                // cannot accept writes, is treated as a lost client: it becomes an exception that
                // is logged below, and nothing is written. The null test comes first, so
                // BaseStream is never read on a null writer.
                if (outputStreamWriter != null && outputStreamWriter.BaseStream.CanWrite)
                {
                    outputStreamWriter.WriteLine(HTTP_RESPONSE_VERSION_1_1_PARTIAL_CONTENT, true);
                    WriteDate(outputStreamWriter);
                    WriteServerId(outputStreamWriter);
                    WriteAllowHeader(outputStreamWriter);
                    WriteAcceptBytes(outputStreamWriter);
                    WriteNoCacheHeaders(outputStreamWriter);
                    // WriteContentType drops the line when contentType is null or empty, so a
                    // range reply can go out with no Content-Type at all.
                    WriteContentType(outputStreamWriter, contentType);
                    WriteContentLength(outputStreamWriter, contentLength);
                    WriteContentRange(outputStreamWriter, range, fullLength);
                    // Keep-alive is forced here, so a client that fetches a resource in several
                    // ranges can reuse the same connection for each request.
                    WriteKeepAlive(outputStreamWriter, true);
                    outputStreamWriter.WriteLine("", true);
                }
                else
                {
                    // Thrown only to reach the catch block below, which logs it; the exception
                    // never leaves this method.
                    throw new Exception("Connection lost!");
                }
            }
            catch (Exception e)
            {
                Logger.Instance.LogException(e);
            }
        }

        /// <summary>
        /// Same 200 header as WriteSuccessHeader, but with keepAlive false, so the connection line
        /// tells the client the connection ends after the body. The caller still writes that body.
        /// </summary>
        protected void WriteSuccessHeaderAndCloseConnection(ImprovedStreamWriter outputStreamWriter, string contentLength, string contentType)
        {
            WriteSucessHeaderAndHandleConnection(outputStreamWriter, contentLength, contentType, false);
        }

        /// <summary>
        /// Completes a WebSocket handshake with 101 Switching Protocols, the Upgrade and Connection
        /// headers and the accept value the caller computed. The accept value is written verbatim
        /// and is not checked; an empty string still produces the header line.
        /// </summary>
        protected void WriteUpgradeToWebSocketResponse(ISimpleWebRequest webRequest, string acceptString)
        {
            try
            {
                // The writer comes from webRequest inside the try block, so a null request throws
                // here and the catch block logs it.
                ImprovedStreamWriter outputStreamWriter = webRequest.OutputStreamWriter;

                if (outputStreamWriter != null && outputStreamWriter.BaseStream.CanWrite)
                {
                    // Essential Header
                    outputStreamWriter.WriteLine("HTTP/1.1 101 Switching Protocols");

                    // Additional Headers
                    WriteDate(outputStreamWriter);
                    WriteServerId(outputStreamWriter);
                    WriteCorsHeaders(outputStreamWriter);
                    WriteAllowHeader(outputStreamWriter);
                    WriteAcceptBytes(outputStreamWriter);
                    WriteNoCacheHeaders(outputStreamWriter);
                    WriteKeepAlive(outputStreamWriter, true);
                    WriteContentLength(outputStreamWriter, "0"); // Otherwise the body will be interpreted as part of the header
                    // Connection: Upgrade together with Upgrade: websocket tells the client that
                    // the protocol switch was accepted.
                    outputStreamWriter.WriteLine("Connection: Upgrade");
                    outputStreamWriter.WriteLine("Upgrade: websocket");
                    outputStreamWriter.WriteLine("Sec-WebSocket-Accept: " + acceptString);
                    // The subprotocol line is sent only when the request object holds a protocol
                    // name, and it echoes that value unchanged.
                    if (!string.IsNullOrEmpty(webRequest.WebSocketProtocol))
                    {
                        outputStreamWriter.WriteLine("Sec-WebSocket-Protocol: " + webRequest.WebSocketProtocol);
                    }

                    // After this blank line the handshake is finished. Bytes sent next on this
                    // connection are WebSocket frames, not HTTP.
                    outputStreamWriter.WriteLine("", true);
                }
                else
                {
                    throw new Exception("Connection lost!");
                }
            }
            catch (Exception e)
            {
                // Logged and swallowed; the caller gets no return value or exception that would
                // tell it whether the 101 response was sent.
                Logger.Instance.LogException(e);
            }
        }

        /// <summary>
        /// Answers with 426 Upgrade Required and an empty body, and advertises the WebSocket
        /// protocol version this server speaks, so the client can retry with an upgrade request.
        /// </summary>
        protected void WriteWebSocketUpgradeNeededResponse(ISimpleWebRequest webRequest)
        {
            // This read happens before the try block, unlike in WriteUpgradeToWebSocketResponse,
            // so a null webRequest throws to the caller instead of being logged.
            ImprovedStreamWriter outputStreamWriter = webRequest.OutputStreamWriter;

            try
            {
                if (outputStreamWriter != null && outputStreamWriter.BaseStream.CanWrite)
                {
                    outputStreamWriter.WriteLine("HTTP/1.1 426 Upgrade Required");
                    WriteDate(outputStreamWriter);
                    WriteServerId(outputStreamWriter);
                    WriteCorsHeaders(outputStreamWriter);
                    WriteAllowHeader(outputStreamWriter);
                    WriteAcceptBytes(outputStreamWriter);
                    WriteNoCacheHeaders(outputStreamWriter);
                    WriteKeepAlive(outputStreamWriter, true);
                    WriteContentLength(outputStreamWriter, "0");
                    // 13 is the protocol version number defined by the WebSocket standard.
                    outputStreamWriter.WriteLine("Sec-WebSocket-Version: 13");

                    outputStreamWriter.WriteLine("", true);
                }
                else
                {
                    throw new Exception("Connection lost!");
                }
            }
            catch (Exception e)
            {
                Logger.Instance.LogException(e);
            }
        }

        /// <summary>
        /// Shared core of both WriteSuccessHeader overloads and
        /// WriteSuccessHeaderAndCloseConnection. It writes a 200 status line, the connection line
        /// chosen by keepAlive, the server, CORS, allow, range and no-cache headers, then the
        /// optional content type and the length. The same guard as the other checked writers turns
        /// a missing or unwritable stream into a logged exception.
        /// </summary>
        protected void WriteSucessHeaderAndHandleConnection(ImprovedStreamWriter outputStreamWriter, string contentLength, string contentType, bool keepAlive)
        {
            try
            {
                if (outputStreamWriter != null && outputStreamWriter.BaseStream.CanWrite)
                {
                    outputStreamWriter.WriteLine(HTTP_RESPONSE_VERSION_1_1_OK, true);
                    // Here the connection line comes right after the status line, unlike in the
                    // other writers; its position has no effect on meaning.
                    WriteKeepAlive(outputStreamWriter, keepAlive);
                    WriteDate(outputStreamWriter);
                    WriteServerId(outputStreamWriter);
                    WriteCorsHeaders(outputStreamWriter);
                    WriteAllowHeader(outputStreamWriter);
                    WriteAcceptBytes(outputStreamWriter);
                    WriteNoCacheHeaders(outputStreamWriter);
                    WriteContentType(outputStreamWriter, contentType);
                    WriteContentLength(outputStreamWriter, contentLength);
                    // The blank line ends the headers. The caller writes the body next, exactly
                    // contentLength bytes, or the client misreads where this response ends.
                    outputStreamWriter.WriteLine("", true);
                }
                else
                {
                    throw new Exception("Connection lost!");
                }
            }
            catch (Exception e)
            {
                Logger.Instance.LogException(e);
            }
        }

        private void WriteNoCacheHeaders(ImprovedStreamWriter outputStreamWriter)
        {
            outputStreamWriter.WriteLine("Cache-Control: no-cache, no-store, must-revalidate");
            outputStreamWriter.WriteLine("Pragma: no-cache");
            outputStreamWriter.WriteLine("Expires: 0");
        }

        /// <summary>
        /// Skips the line for null or empty types; callers such as the parameterless
        /// WriteSuccessHeader rely on this to omit Content-Type.
        /// </summary>
        private void WriteContentType(ImprovedStreamWriter outputStreamWriter, string contentType)
        {
            if (!string.IsNullOrEmpty(contentType))
            {
                outputStreamWriter.WriteLine("Content-Type: " + contentType);
            }
        }

        /// <summary>
        /// The value is written verbatim with no numeric check, so callers must pass a decimal byte
        /// count.
        /// </summary>
        private void WriteContentLength(ImprovedStreamWriter outputStreamWriter, string contentLength)
        {
            outputStreamWriter.WriteLine("Content-Length: " + contentLength, false);
        }

        /// <summary>
        /// Builds "Content-Range: bytes &lt;range&gt;/&lt;total&gt;". The contentLength parameter
        /// here receives fullLength from WriteRangeResponseHeader, the size of the whole resource,
        /// not the span. The same text is logged before it is written, so each range response
        /// leaves one log entry.
        /// </summary>
        private void WriteContentRange(ImprovedStreamWriter outputStreamWriter, string range, string contentLength)
        {
            Logger.Instance.LogMessage("Content-Range: bytes " + range + "/" + contentLength);
            outputStreamWriter.WriteLine("Content-Range: bytes " + range + "/" + contentLength, false);
        }

        /// <summary>
        /// false writes HTTP_HEADER_CONNECTION_CLOSE. true formats HTTP_HEADER_KEEP_ALIVE_TEMPLATE
        /// with HTTP_HEADER_KEEP_ALIVE_MAX_SECONDS through string.Format. The number appears only
        /// if the inherited template holds a {0} slot.
        /// </summary>
        private void WriteKeepAlive(ImprovedStreamWriter outputStreamWriter, bool keepAlive)
        {
            if (!keepAlive)
            {
                // Reached only from WriteSucessHeaderAndHandleConnection when
                // WriteSuccessHeaderAndCloseConnection passes false; every other caller passes
                // true.
                outputStreamWriter.WriteLine(HTTP_HEADER_CONNECTION_CLOSE, false);
            }
            else
            {
                string keepAliveString = HTTP_HEADER_KEEP_ALIVE_TEMPLATE;
                keepAliveString = string.Format(keepAliveString, HTTP_HEADER_KEEP_ALIVE_MAX_SECONDS);
                outputStreamWriter.WriteLine(keepAliveString);
            }
        }

        /// <summary>
        /// Used only by the failure and options writers; the other responses send no
        /// Content-Encoding line.
        /// </summary>
        private void WriteContentEncodingHeader(ImprovedStreamWriter outputStreamWriter)
        {
            outputStreamWriter.WriteLine("Content-Encoding: identity");
        }

        /// <summary>
        /// Lets pages from any origin call this server: a wildcard origin, POST and OPTIONS as the
        /// allowed methods, and the listed request headers. Sent by every response writer except
        /// WriteRangeResponseHeader.
        /// </summary>
        private void WriteCorsHeaders(ImprovedStreamWriter outputStreamWriter)
        {
            // Browsers reject the wildcard origin on requests made with credentials, so those
            // would need a specific origin here instead.
            outputStreamWriter.WriteLine("Access-Control-Allow-Origin: *", false);
            outputStreamWriter.WriteLine("Access-Control-Allow-Methods: POST, OPTIONS", false);
            outputStreamWriter.WriteLine("Access-Control-Allow-Headers: Origin, X-Requested-With, Content-Type, Accept", false);
        }

        /// <summary>
        /// Advertises GET, HEAD and POST. This is a separate list from the POST and OPTIONS named
        /// in the CORS methods header, and changing one does not change the other.
        /// </summary>
        protected void WriteAllowHeader(ImprovedStreamWriter outputStreamWriter)
        {
            outputStreamWriter.WriteLine("Allow: GET, HEAD, POST");
        }

        protected void WriteServerId(ImprovedStreamWriter outputStreamWriter)
        {
            outputStreamWriter.WriteLine(HTTP_HEADER_SERVER_SIMPLE, false);
        }

        /// <summary>
        /// Tells clients that byte-range requests are accepted, which is what prompts them to send
        /// the Range requests that WriteRangeResponseHeader answers.
        /// </summary>
        protected void WriteAcceptBytes(ImprovedStreamWriter outputStreamWriter)
        {
            outputStreamWriter.WriteLine("Accept-Ranges: bytes", false);
        }

        protected void WriteDate(ImprovedStreamWriter outputStreamWriter)
        {
            // The value is converted to UTC first because the "r" (RFC 1123) pattern labels the
            // time GMT without converting it; a local time would be off by the zone offset. No
            // space follows the colon, which HTTP header syntax allows.
            outputStreamWriter.WriteLine("Date:" + DateTime.Now.ToUniversalTime().ToString("r"), false);
        }

        /// <summary>
        /// Picks a MIME type from the text after the last dot of the URL without its query
        /// parameters, and falls back to text/plain. "/img/logo.png" gives image/png. "/api/status"
        /// has no dot and gives text/plain. "/v1.2/data" yields the segment "2/data", which matches
        /// nothing and also gives text/plain. Matching is case-sensitive, so "LOGO.PNG" falls back
        /// as well.
        /// </summary>
        protected string GetContentTypeFromUrlExtension(ISimpleWebRequest simpleWebRequest)
        {
            string contentType = null;
            // The split keeps every dot-separated segment but only the last one is used, so
            // "archive.tar.gz" resolves through "gz". A trailing dot leaves an empty last segment,
            // which matches no key.
            string[] splitUrl = simpleWebRequest.UrlStrippedOfGetParams.Split(new char[] { '.' });
            
            // A single segment means the URL contains no dot, so there is no extension to look up.
            if (splitUrl.Length > 1)
            {
                string fileExtension = splitUrl[splitUrl.Length - 1];
                // TryGetValue leaves contentType null for an unknown extension, and the check
                // below turns that null into the default.
                FileExtensionToMimeTypeLookupTable.TryGetValue(fileExtension, out contentType);
            }

            if (contentType == null)
            {
                contentType = "text/plain";
            }

            return contentType;
        }

        /// <summary>
        /// Reads the command name from an already parsed JSON dictionary under the inherited CMD
        /// key. Returns null when the key is absent; a null dictionary throws.
        /// </summary>
        protected string GetCommand(IDictionary<string, string> jsonDictionary)
        {
            string command = null;
            jsonDictionary.TryGetValue(CMD, out command);
            return command;
        }

        /// <summary>
        /// Fills the shared static table the first time an instance is built. Entries go into a
        /// local dictionary, and only the final line publishes it, so a reader of the static field
        /// sees null or the complete table, never a partly filled one. Dictionary.Add throws on a
        /// repeated key, so each extension may appear only once. A duplicate would make every
        /// constructor call throw, because the field stays null and each call retries.
        /// </summary>
        private void ConditionallyConstructMimeLookupTable()
        {
            if (MimeLookupTableLock == null) MimeLookupTableLock = new object();

            if (FileExtensionToMimeTypeLookupTable == null)
            {
                lock (MimeLookupTableLock)
                {
                    // This local deliberately shares the static field's name; the static field is
                    // reached only through the class-qualified name on the last line of the block.
                    Dictionary<string, string> FileExtensionToMimeTypeLookupTable = new Dictionary<string, string>();
                    // Keys are lower-case extensions without the leading dot, matching the segment
                    // that GetContentTypeFromUrlExtension extracts.
                    FileExtensionToMimeTypeLookupTable.Add("3dm", "x-world/x-3dmf");
                    FileExtensionToMimeTypeLookupTable.Add("3dmf", "x-world/x-3dmf");
                    FileExtensionToMimeTypeLookupTable.Add("a", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("aab", "application/x-authorware-bin");
                    FileExtensionToMimeTypeLookupTable.Add("aam", "application/x-authorware-map");
                    FileExtensionToMimeTypeLookupTable.Add("aas", "application/x-authorware-seg");
                    FileExtensionToMimeTypeLookupTable.Add("abc", "ext/vnd.abc");
                    // CONTENT_TYPE_TEXT_HTML is inherited. The same constant serves acgi, htm,
                    // html, htmls, htx and shtml, so changing it in the base class changes all of
                    // them.
                    FileExtensionToMimeTypeLookupTable.Add("acgi", CONTENT_TYPE_TEXT_HTML);
                    FileExtensionToMimeTypeLookupTable.Add("afl", "video/animaflex");
                    FileExtensionToMimeTypeLookupTable.Add("ai", "application/postscript");
                    FileExtensionToMimeTypeLookupTable.Add("aif", "audio/aiff");
                    FileExtensionToMimeTypeLookupTable.Add("aifc", "audio/aiff");
                    FileExtensionToMimeTypeLookupTable.Add("aiff", "audio/aiff");
                    FileExtensionToMimeTypeLookupTable.Add("aim", "application/x-aim");
                    FileExtensionToMimeTypeLookupTable.Add("aip", "text/x-audiosoft-intra");
                    FileExtensionToMimeTypeLookupTable.Add("ani", "application/x-navi-animation");
                    FileExtensionToMimeTypeLookupTable.Add("aos", "application/x-nokia-9000-communicator-add-on-software");
                    FileExtensionToMimeTypeLookupTable.Add("aps", "application/mime");
                    FileExtensionToMimeTypeLookupTable.Add("apk", "application/vnd.android.package-archive");
                    FileExtensionToMimeTypeLookupTable.Add("arc", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("arj", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("art", "image/x-jg");
                    FileExtensionToMimeTypeLookupTable.Add("asf", "video/x-ms-asf");
                    FileExtensionToMimeTypeLookupTable.Add("asm", "text/x-asm");
                    FileExtensionToMimeTypeLookupTable.Add("asp", "text/asp");
                    FileExtensionToMimeTypeLookupTable.Add("asx", "application/x-mplayer2");
                    FileExtensionToMimeTypeLookupTable.Add("au", "audio/basic");
                    FileExtensionToMimeTypeLookupTable.Add("avi", "video/avi");
                    FileExtensionToMimeTypeLookupTable.Add("avs", "video/avs-video");
                    FileExtensionToMimeTypeLookupTable.Add("bcpio", "application/x-bcpio");
                    FileExtensionToMimeTypeLookupTable.Add("bin", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("bm", "image/bmp");
                    FileExtensionToMimeTypeLookupTable.Add("bmp", "image/bmp");
                    FileExtensionToMimeTypeLookupTable.Add("boo", "application/book");
                    FileExtensionToMimeTypeLookupTable.Add("book", "application/book");
                    FileExtensionToMimeTypeLookupTable.Add("boz", "application/x-bzip2");
                    FileExtensionToMimeTypeLookupTable.Add("bsh", "application/x-bsh");
                    FileExtensionToMimeTypeLookupTable.Add("bz", "application/x-bzip");
                    FileExtensionToMimeTypeLookupTable.Add("bz2", "application/x-bzip2");
                    FileExtensionToMimeTypeLookupTable.Add("c", "text/plain");
                    // A key may hold any character except a dot, because the lookup splits only on
                    // dots; "file.c++" finds this entry.
                    FileExtensionToMimeTypeLookupTable.Add("c++", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("cat", "application/vnd.ms-pki.seccat");
                    FileExtensionToMimeTypeLookupTable.Add("cc", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("ccad", "application/clariscad");
                    FileExtensionToMimeTypeLookupTable.Add("cco", "application/x-cocoa");
                    FileExtensionToMimeTypeLookupTable.Add("cdf", "application/cdf");
                    FileExtensionToMimeTypeLookupTable.Add("cer", "application/x-x509-ca-cert");
                    FileExtensionToMimeTypeLookupTable.Add("cha", "application/x-chat");
                    FileExtensionToMimeTypeLookupTable.Add("chat", "application/x-chat");
                    FileExtensionToMimeTypeLookupTable.Add("class", "application/java");
                    FileExtensionToMimeTypeLookupTable.Add("com", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("conf", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("cpio", "application/x-cpio");
                    FileExtensionToMimeTypeLookupTable.Add("cpp", "text/x-c");
                    FileExtensionToMimeTypeLookupTable.Add("cpt", "application/mac-compactpro");
                    FileExtensionToMimeTypeLookupTable.Add("crl", "application/pkcs-crl");
                    FileExtensionToMimeTypeLookupTable.Add("crt", "application/x-x509-ca-cert");
                    FileExtensionToMimeTypeLookupTable.Add("csh", "application/x-csh");
                    FileExtensionToMimeTypeLookupTable.Add("css", "text/css");
                    FileExtensionToMimeTypeLookupTable.Add("cxx", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("dcr", "application/x-director");
                    FileExtensionToMimeTypeLookupTable.Add("deepv", "application/x-deepv");
                    FileExtensionToMimeTypeLookupTable.Add("def", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("der", "application/x-x509-ca-cert");
                    FileExtensionToMimeTypeLookupTable.Add("dif", "video/x-dv");
                    FileExtensionToMimeTypeLookupTable.Add("dir", "application/x-director");
                    FileExtensionToMimeTypeLookupTable.Add("dl", "video/dl");
                    FileExtensionToMimeTypeLookupTable.Add("doc", "application/msword");
                    FileExtensionToMimeTypeLookupTable.Add("docx", "application/msword");
                    FileExtensionToMimeTypeLookupTable.Add("dot", "application/msword");
                    FileExtensionToMimeTypeLookupTable.Add("dp", "application/commonground");
                    FileExtensionToMimeTypeLookupTable.Add("drw", "application/drafting");
                    FileExtensionToMimeTypeLookupTable.Add("dump", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("dv", "video/x-dv");
                    FileExtensionToMimeTypeLookupTable.Add("dvi", "application/x-dvi");
                    FileExtensionToMimeTypeLookupTable.Add("dwf", "model/vnd.dwf");
                    FileExtensionToMimeTypeLookupTable.Add("dwg", "image/vnd.dwg");
                    FileExtensionToMimeTypeLookupTable.Add("dxf", "image/vnd.dwg");
                    FileExtensionToMimeTypeLookupTable.Add("dxr", "application/x-director");
                    FileExtensionToMimeTypeLookupTable.Add("el", "text/x-script.elisp");
                    FileExtensionToMimeTypeLookupTable.Add("elc", "application/x-elc");
                    FileExtensionToMimeTypeLookupTable.Add("env", "application/x-envoy");
                    FileExtensionToMimeTypeLookupTable.Add("eps", "application/postscript");
                    FileExtensionToMimeTypeLookupTable.Add("es", "application/x-esrehber");
                    FileExtensionToMimeTypeLookupTable.Add("etx", "text/x-setext");
                    FileExtensionToMimeTypeLookupTable.Add("evy", "application/x-envoy");
                    FileExtensionToMimeTypeLookupTable.Add("exe", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("f", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("f77", "text/x-fortran");
                    FileExtensionToMimeTypeLookupTable.Add("f90", "text/x-fortran");
                    FileExtensionToMimeTypeLookupTable.Add("fdf", "application/vnd.fdf");
                    FileExtensionToMimeTypeLookupTable.Add("fif", "image/fif");
                    FileExtensionToMimeTypeLookupTable.Add("fli", "video/fli");
                    FileExtensionToMimeTypeLookupTable.Add("flo", "image/florian");
                    FileExtensionToMimeTypeLookupTable.Add("flx", "text/vnd.fmi.flexstor");
                    FileExtensionToMimeTypeLookupTable.Add("fmf", "video/x-atomic3d-feature");
                    FileExtensionToMimeTypeLookupTable.Add("for", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("fpx", "image/vnd.fpx");
                    FileExtensionToMimeTypeLookupTable.Add("frl", "application/freeloader");
                    FileExtensionToMimeTypeLookupTable.Add("funk", "audio/make");
                    FileExtensionToMimeTypeLookupTable.Add("g", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("g3", "image/g3fax");
                    FileExtensionToMimeTypeLookupTable.Add("gif", "image/gif");
                    FileExtensionToMimeTypeLookupTable.Add("gl", "video/gl");
                    FileExtensionToMimeTypeLookupTable.Add("gsd", "audio/x-gsm");
                    FileExtensionToMimeTypeLookupTable.Add("gsm", "audio/x-gsm");
                    FileExtensionToMimeTypeLookupTable.Add("gsp", "application/x-gsp");
                    FileExtensionToMimeTypeLookupTable.Add("gss", "application/x-gss");
                    FileExtensionToMimeTypeLookupTable.Add("gtar", "application/x-gta");
                    FileExtensionToMimeTypeLookupTable.Add("gz", "application/x-gzip");
                    // This key is an inherited constant rather than a literal. If its value ever
                    // equals another key in this table, such as "gz" just above, Add throws and
                    // construction fails.
                    FileExtensionToMimeTypeLookupTable.Add(HTTP_HEADER_VALUE_TRANSFER_ENCODING_GZIP, "application/x-gzip");
                    FileExtensionToMimeTypeLookupTable.Add("h", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("hdf", "application/x-hdf");
                    FileExtensionToMimeTypeLookupTable.Add("help", "application/x-helpfile");
                    FileExtensionToMimeTypeLookupTable.Add("hgl", "application/vnd.hp-hpgl");
                    FileExtensionToMimeTypeLookupTable.Add("hh", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("hlb", "text/x-script");
                    FileExtensionToMimeTypeLookupTable.Add("hlp", "application/hlp");
                    FileExtensionToMimeTypeLookupTable.Add("hpg", "application/vnd.hp-hpgl");
                    FileExtensionToMimeTypeLookupTable.Add("hpgl", "application/vnd.hp-hpgl");
                    FileExtensionToMimeTypeLookupTable.Add("hqx", "application/mac-binhex");
                    FileExtensionToMimeTypeLookupTable.Add("hta", "application/hta");
                    FileExtensionToMimeTypeLookupTable.Add("htc", "text/x-component");
                    FileExtensionToMimeTypeLookupTable.Add("htm", CONTENT_TYPE_TEXT_HTML);
                    FileExtensionToMimeTypeLookupTable.Add("html", CONTENT_TYPE_TEXT_HTML);
                    FileExtensionToMimeTypeLookupTable.Add("htmls", CONTENT_TYPE_TEXT_HTML);
                    FileExtensionToMimeTypeLookupTable.Add("htt", "text/webviewhtml");
                    FileExtensionToMimeTypeLookupTable.Add("htx", CONTENT_TYPE_TEXT_HTML);
                    FileExtensionToMimeTypeLookupTable.Add("ice", "x-conference/x-cooltalk");
                    FileExtensionToMimeTypeLookupTable.Add("ico", "image/x-icon");
                    FileExtensionToMimeTypeLookupTable.Add("idc", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("ief", "image/ief");
                    FileExtensionToMimeTypeLookupTable.Add("iges", "application/iges");
                    FileExtensionToMimeTypeLookupTable.Add("igs", "application/iges");
                    FileExtensionToMimeTypeLookupTable.Add("ima", "application/x-ima");
                    FileExtensionToMimeTypeLookupTable.Add("imap", "application/x-httpd-imap");
                    FileExtensionToMimeTypeLookupTable.Add("inf", "application/inf");
                    FileExtensionToMimeTypeLookupTable.Add("ins", "application/x-internett-signup");
                    FileExtensionToMimeTypeLookupTable.Add("ip", "application/x-ip2");
                    FileExtensionToMimeTypeLookupTable.Add("isu", "video/x-isvideo");
                    FileExtensionToMimeTypeLookupTable.Add("it", "audio/it");
                    FileExtensionToMimeTypeLookupTable.Add("iv", "application/x-inventor");
                    FileExtensionToMimeTypeLookupTable.Add("ivr", "i-world/i-vrml");
                    FileExtensionToMimeTypeLookupTable.Add("ivy", "application/x-livescreen");
                    FileExtensionToMimeTypeLookupTable.Add("jam", "audio/x-jam");
                    FileExtensionToMimeTypeLookupTable.Add("jav", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("java", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("jcm", "application/x-java-commerce");
                    FileExtensionToMimeTypeLookupTable.Add("jfif", "image/jpeg");
                    // A hyphen is ordinary key text, so "photo.jfif-tbnl" resolves to image/jpeg.
                    FileExtensionToMimeTypeLookupTable.Add("jfif-tbnl", "image/jpeg");
                    FileExtensionToMimeTypeLookupTable.Add("jpe", "image/jpeg");
                    FileExtensionToMimeTypeLookupTable.Add("jpeg", "image/jpeg");
                    FileExtensionToMimeTypeLookupTable.Add("jpg", "image/jpeg");
                    FileExtensionToMimeTypeLookupTable.Add("jps", "image/x-jps");
                    FileExtensionToMimeTypeLookupTable.Add("js", "application/x-javascript");
                    FileExtensionToMimeTypeLookupTable.Add("jut", "image/jutvision");
                    FileExtensionToMimeTypeLookupTable.Add("kar", "audio/midi");
                    FileExtensionToMimeTypeLookupTable.Add("ksh", "application/x-ksh");
                    FileExtensionToMimeTypeLookupTable.Add("la", "audio/nspaudio");
                    FileExtensionToMimeTypeLookupTable.Add("lam", "audio/x-liveaudio");
                    FileExtensionToMimeTypeLookupTable.Add("latex", "application/x-latex");
                    FileExtensionToMimeTypeLookupTable.Add("lha", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("lhx", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("list", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("lma", "audio/x-nspaudio");
                    FileExtensionToMimeTypeLookupTable.Add("log", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("lsp", "application/x-lisp");
                    FileExtensionToMimeTypeLookupTable.Add("lst", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("lsx", "text/x-la-asf");
                    FileExtensionToMimeTypeLookupTable.Add("ltx", "application/x-latex");
                    FileExtensionToMimeTypeLookupTable.Add("lzh", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("lzx", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("m", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("m1v", "video/mpeg");
                    FileExtensionToMimeTypeLookupTable.Add("m2a", "audio/mpeg");
                    FileExtensionToMimeTypeLookupTable.Add("m2v", "video/mpeg");
                    FileExtensionToMimeTypeLookupTable.Add("m3u", "audio/x-mpequrl");
                    FileExtensionToMimeTypeLookupTable.Add("man", "application/x-troff-man");
                    FileExtensionToMimeTypeLookupTable.Add("map", "application/x-navimap");
                    FileExtensionToMimeTypeLookupTable.Add("mar", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("mbd", "application/mbedlet");
                    // The dollar sign is literal; keys are compared as plain strings, never as
                    // patterns.
                    FileExtensionToMimeTypeLookupTable.Add("mc$", "application/x-magic-cap-package-1.0");
                    FileExtensionToMimeTypeLookupTable.Add("mcd", "application/mcad");
                    FileExtensionToMimeTypeLookupTable.Add("mcf", "image/vasa");
                    FileExtensionToMimeTypeLookupTable.Add("mcp", "application/netmc");
                    FileExtensionToMimeTypeLookupTable.Add("me", "application/x-troff-me");
                    FileExtensionToMimeTypeLookupTable.Add("mht", "message/rfc822");
                    FileExtensionToMimeTypeLookupTable.Add("mhtml", "message/rfc822");
                    FileExtensionToMimeTypeLookupTable.Add("mid", "audio/midi");
                    FileExtensionToMimeTypeLookupTable.Add("midi", "audio/midi");
                    FileExtensionToMimeTypeLookupTable.Add("mif", "application/x-frame");
                    FileExtensionToMimeTypeLookupTable.Add("mime", "www/mime");
                    FileExtensionToMimeTypeLookupTable.Add("mjf", "audio/x-vnd.audioexplosion.mjuicemediafile");
                    FileExtensionToMimeTypeLookupTable.Add("mjpg", "video/x-motion-jpeg");
                    FileExtensionToMimeTypeLookupTable.Add("mm", "application/base64");
                    FileExtensionToMimeTypeLookupTable.Add("mme", "application/base64");
                    FileExtensionToMimeTypeLookupTable.Add("mod", "audio/mod");
                    FileExtensionToMimeTypeLookupTable.Add("moov", "video/quicktime");
                    FileExtensionToMimeTypeLookupTable.Add("mov", "video/quicktime");
                    FileExtensionToMimeTypeLookupTable.Add("movie", "video/x-sgi-movie");
                    FileExtensionToMimeTypeLookupTable.Add("mp2", "audio/mpeg");
                    FileExtensionToMimeTypeLookupTable.Add("mp3", "video/mpeg");
                    FileExtensionToMimeTypeLookupTable.Add("mp4", "video/mp4");
                    FileExtensionToMimeTypeLookupTable.Add("mpa", "audio/mpeg");
                    FileExtensionToMimeTypeLookupTable.Add("mpc", "application/x-project");
                    FileExtensionToMimeTypeLookupTable.Add("mpe", "video/mpeg");
                    FileExtensionToMimeTypeLookupTable.Add("mpeg", "video/mpeg");
                    FileExtensionToMimeTypeLookupTable.Add("mpg", "audio/mpeg");
                    FileExtensionToMimeTypeLookupTable.Add("mpga", "audio/mpeg");
                    FileExtensionToMimeTypeLookupTable.Add("mpp", "application/vnd.ms-project");
                    FileExtensionToMimeTypeLookupTable.Add("mpt", "application/x-project");
                    FileExtensionToMimeTypeLookupTable.Add("mpv", "application/x-project");
                    FileExtensionToMimeTypeLookupTable.Add("mpx", "application/x-project");
                    FileExtensionToMimeTypeLookupTable.Add("mrc", "application/marc");
                    FileExtensionToMimeTypeLookupTable.Add("ms", "application/x-troff-ms");
                    FileExtensionToMimeTypeLookupTable.Add("mv", "video/x-sgi-movie");
                    FileExtensionToMimeTypeLookupTable.Add("my", "audio/make");
                    FileExtensionToMimeTypeLookupTable.Add("mzz", "application/x-vnd.audioexplosion.mzz");
                    FileExtensionToMimeTypeLookupTable.Add("nap", "image/naplps");
                    FileExtensionToMimeTypeLookupTable.Add("naplps", "image/naplps");
                    FileExtensionToMimeTypeLookupTable.Add("nc", "application/x-netcdf");
                    FileExtensionToMimeTypeLookupTable.Add("ncm", "application/vnd.nokia.configuration-message");
                    FileExtensionToMimeTypeLookupTable.Add("nif", "image/x-niff");
                    FileExtensionToMimeTypeLookupTable.Add("niff", "image/x-niff");
                    FileExtensionToMimeTypeLookupTable.Add("nix", "application/x-mix-transfer");
                    FileExtensionToMimeTypeLookupTable.Add("nsc", "application/x-conference");
                    FileExtensionToMimeTypeLookupTable.Add("nvd", "application/x-navidoc");
                    FileExtensionToMimeTypeLookupTable.Add("o", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("oda", "application/oda");
                    FileExtensionToMimeTypeLookupTable.Add("omc", "application/x-omc");
                    FileExtensionToMimeTypeLookupTable.Add("omcd", "application/x-omcdatamaker");
                    FileExtensionToMimeTypeLookupTable.Add("omcr", "application/x-omcregerator");
                    FileExtensionToMimeTypeLookupTable.Add("p", "text/x-pascal");
                    FileExtensionToMimeTypeLookupTable.Add("p10", "application/pkcs10");
                    FileExtensionToMimeTypeLookupTable.Add("p12", "application/pkcs-12");
                    FileExtensionToMimeTypeLookupTable.Add("p7a", "application/x-pkcs7-signature");
                    FileExtensionToMimeTypeLookupTable.Add("p7c", "application/pkcs7-mime");
                    FileExtensionToMimeTypeLookupTable.Add("p7m", "application/pkcs7-mime");
                    FileExtensionToMimeTypeLookupTable.Add("p7r", "application/x-pkcs7-certreqresp");
                    FileExtensionToMimeTypeLookupTable.Add("p7s", "application/pkcs7-signature");
                    FileExtensionToMimeTypeLookupTable.Add("part", "application/pro_eng");
                    FileExtensionToMimeTypeLookupTable.Add("pas", "text/pascal");
                    FileExtensionToMimeTypeLookupTable.Add("pbm", "image/x-portable-bitmap");
                    FileExtensionToMimeTypeLookupTable.Add("pcl", "application/vnd.hp-pcl");
                    FileExtensionToMimeTypeLookupTable.Add("pct", "image/x-pict");
                    FileExtensionToMimeTypeLookupTable.Add("pcx", "image/x-pcx");
                    FileExtensionToMimeTypeLookupTable.Add("pdb", "chemical/x-pdb");
                    FileExtensionToMimeTypeLookupTable.Add("pdf", "application/pdf");
                    FileExtensionToMimeTypeLookupTable.Add("pfunk", "audio/make");
                    FileExtensionToMimeTypeLookupTable.Add("pgm", "image/x-portable-graymap");
                    FileExtensionToMimeTypeLookupTable.Add("pic", "image/pict");
                    FileExtensionToMimeTypeLookupTable.Add("pict", "image/pict");
                    FileExtensionToMimeTypeLookupTable.Add("pkg", "application/x-newton-compatible-pkg");
                    FileExtensionToMimeTypeLookupTable.Add("pko", "application/vnd.ms-pki.pko");
                    FileExtensionToMimeTypeLookupTable.Add("pl", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("plx", "application/x-pixclscript");
                    FileExtensionToMimeTypeLookupTable.Add("pm", "image/x-xpixmap");
                    FileExtensionToMimeTypeLookupTable.Add("pm4", "application/x-pagemaker");
                    FileExtensionToMimeTypeLookupTable.Add("pm5", "application/x-pagemaker");
                    FileExtensionToMimeTypeLookupTable.Add("png", "image/png");
                    FileExtensionToMimeTypeLookupTable.Add("pnm", "application/x-portable-anymap");
                    FileExtensionToMimeTypeLookupTable.Add("pot", "application/mspowerpoint");
                    FileExtensionToMimeTypeLookupTable.Add("pov", "model/x-pov");
                    FileExtensionToMimeTypeLookupTable.Add("ppa", "application/vnd.ms-powerpoint");
                    FileExtensionToMimeTypeLookupTable.Add("ppm", "image/x-portable-pixmap");
                    FileExtensionToMimeTypeLookupTable.Add("pps", "application/mspowerpoint");
                    FileExtensionToMimeTypeLookupTable.Add("ppt", "application/powerpoint");
                    FileExtensionToMimeTypeLookupTable.Add("ppz", "application/mspowerpoint");
                    FileExtensionToMimeTypeLookupTable.Add("pre", "application/x-freelance");
                    FileExtensionToMimeTypeLookupTable.Add("prt", "application/pro_eng");
                    FileExtensionToMimeTypeLookupTable.Add("ps", "application/postscript");
                    FileExtensionToMimeTypeLookupTable.Add("psd", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("pvu", "paleovu/x-pv");
                    FileExtensionToMimeTypeLookupTable.Add("pwz", "application/vnd.ms-powerpoint");
                    FileExtensionToMimeTypeLookupTable.Add("py", "text/x-script.phyton");
                    FileExtensionToMimeTypeLookupTable.Add("pyc", "application/x-bytecode.python");
                    FileExtensionToMimeTypeLookupTable.Add("qcp", "audio/vnd.qcelp");
                    FileExtensionToMimeTypeLookupTable.Add("qd3", "x-world/x-3dmf");
                    FileExtensionToMimeTypeLookupTable.Add("qd3d", "x-world/x-3dmf");
                    FileExtensionToMimeTypeLookupTable.Add("qif", "image/x-quicktime");
                    FileExtensionToMimeTypeLookupTable.Add("qt", "video/quicktime");
                    FileExtensionToMimeTypeLookupTable.Add("qtc", "video/x-qtc");
                    FileExtensionToMimeTypeLookupTable.Add("qti", "image/x-quicktime");
                    FileExtensionToMimeTypeLookupTable.Add("qtif", "image/x-quicktime");
                    FileExtensionToMimeTypeLookupTable.Add("ra", "audio/x-pn-realaudio");
                    FileExtensionToMimeTypeLookupTable.Add("ram", "audio/x-pn-realaudio");
                    FileExtensionToMimeTypeLookupTable.Add("ras", "application/x-cmu-raster");
                    FileExtensionToMimeTypeLookupTable.Add("rast", "image/cmu-raster");
                    FileExtensionToMimeTypeLookupTable.Add("rexx", "text/x-script.rexx");
                    FileExtensionToMimeTypeLookupTable.Add("rf", "image/vnd.rn-realflash");
                    FileExtensionToMimeTypeLookupTable.Add("rgb", "image/x-rgb");
                    FileExtensionToMimeTypeLookupTable.Add("rm", "application/vnd.rn-realmedia");
                    FileExtensionToMimeTypeLookupTable.Add("rmi", "audio/mid");
                    FileExtensionToMimeTypeLookupTable.Add("rmm", "audio/x-pn-realaudio");
                    FileExtensionToMimeTypeLookupTable.Add("rmp", "audio/x-pn-realaudio");
                    FileExtensionToMimeTypeLookupTable.Add("rng", "application/ringing-tones");
                    FileExtensionToMimeTypeLookupTable.Add("rnx", "application/vnd.rn-realplayer");
                    FileExtensionToMimeTypeLookupTable.Add("roff", "application/x-troff");
                    FileExtensionToMimeTypeLookupTable.Add("rp", "image/vnd.rn-realpix");
                    FileExtensionToMimeTypeLookupTable.Add("rpm", "audio/x-pn-realaudio-plugin");
                    FileExtensionToMimeTypeLookupTable.Add("rt", "text/richtext");
                    FileExtensionToMimeTypeLookupTable.Add("rtf", "application/rtf");
                    FileExtensionToMimeTypeLookupTable.Add("rtx", "text/richtext");
                    FileExtensionToMimeTypeLookupTable.Add("rv", "video/vnd.rn-realvideo");
                    FileExtensionToMimeTypeLookupTable.Add("s", "text/x-asm");
                    FileExtensionToMimeTypeLookupTable.Add("s3m", "audio/s3m");
                    FileExtensionToMimeTypeLookupTable.Add("saveme", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("sbk", "application/x-tbook");
                    FileExtensionToMimeTypeLookupTable.Add("scm", "application/x-lotusscreencam");
                    FileExtensionToMimeTypeLookupTable.Add("sdml", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("sdp", "application/sdp");
                    FileExtensionToMimeTypeLookupTable.Add("sdr", "application/sounder");
                    FileExtensionToMimeTypeLookupTable.Add("sea", "application/sea");
                    FileExtensionToMimeTypeLookupTable.Add("set", "application/set");
                    FileExtensionToMimeTypeLookupTable.Add("sgm", "text/sgml");
                    FileExtensionToMimeTypeLookupTable.Add("sgml", "text/sgml");
                    FileExtensionToMimeTypeLookupTable.Add("sh", "application/x-sh");
                    FileExtensionToMimeTypeLookupTable.Add("shar", "application/x-bsh");
                    FileExtensionToMimeTypeLookupTable.Add("shtml", CONTENT_TYPE_TEXT_HTML);
                    FileExtensionToMimeTypeLookupTable.Add("sid", "audio/x-psid");
                    FileExtensionToMimeTypeLookupTable.Add("sit", "application/x-sit");
                    FileExtensionToMimeTypeLookupTable.Add("skd", "application/x-koan");
                    FileExtensionToMimeTypeLookupTable.Add("skm", "application/x-koan");
                    FileExtensionToMimeTypeLookupTable.Add("skp", "application/x-koan");
                    FileExtensionToMimeTypeLookupTable.Add("skt", "application/x-koan");
                    FileExtensionToMimeTypeLookupTable.Add("sl", "application/x-seelogo");
                    FileExtensionToMimeTypeLookupTable.Add("smi", "application/smil");
                    FileExtensionToMimeTypeLookupTable.Add("smil", "application/smil");
                    FileExtensionToMimeTypeLookupTable.Add("snd", "audio/basic");
                    FileExtensionToMimeTypeLookupTable.Add("sol", "application/solids");
                    FileExtensionToMimeTypeLookupTable.Add("spc", "application/x-pkcs7-certifica");
                    FileExtensionToMimeTypeLookupTable.Add("spl", "application/futuresplash");
                    FileExtensionToMimeTypeLookupTable.Add("spr", "application/x-sprite");
                    FileExtensionToMimeTypeLookupTable.Add("sprite", "application/x-sprite");
                    FileExtensionToMimeTypeLookupTable.Add("src", "application/x-wais-source");
                    FileExtensionToMimeTypeLookupTable.Add("ssi", "text/x-server-parsed-html");
                    FileExtensionToMimeTypeLookupTable.Add("ssm", "application/streamingmedia");
                    FileExtensionToMimeTypeLookupTable.Add("sst", "application/vnd.ms-pki.certstore");
                    FileExtensionToMimeTypeLookupTable.Add("step", "application/step");
                    FileExtensionToMimeTypeLookupTable.Add("stl", "application/sla");
                    FileExtensionToMimeTypeLookupTable.Add("stp", "application/step");
                    FileExtensionToMimeTypeLookupTable.Add("sv4cpio", "application/x-sv4cpio");
                    FileExtensionToMimeTypeLookupTable.Add("sv4crc", "application/x-sv4crc");
                    FileExtensionToMimeTypeLookupTable.Add("svf", "image/vnd.dwg");
                    FileExtensionToMimeTypeLookupTable.Add("svr", "application/x-world");
                    FileExtensionToMimeTypeLookupTable.Add("swf", "application/x-shockwave-flash");
                    FileExtensionToMimeTypeLookupTable.Add("t", "application/x-troff");
                    FileExtensionToMimeTypeLookupTable.Add("talk", "text/x-speech");
                    FileExtensionToMimeTypeLookupTable.Add("tar", "application/x-tar");
                    FileExtensionToMimeTypeLookupTable.Add("tbk", "application/toolbook");
                    FileExtensionToMimeTypeLookupTable.Add("tcl", "application/x-tcl");
                    FileExtensionToMimeTypeLookupTable.Add("tcsh", "text/x-script.tcsh");
                    FileExtensionToMimeTypeLookupTable.Add("tex", "application/x-tex");
                    FileExtensionToMimeTypeLookupTable.Add("texi", "application/x-texinfo");
                    FileExtensionToMimeTypeLookupTable.Add("texinfo", "application/x-texinfo");
                    FileExtensionToMimeTypeLookupTable.Add("text", "application/plain");
                    FileExtensionToMimeTypeLookupTable.Add("tgz", "application/x-compressed");
                    FileExtensionToMimeTypeLookupTable.Add("tif", "image/tiff");
                    FileExtensionToMimeTypeLookupTable.Add("tiff", "image/tiff");
                    FileExtensionToMimeTypeLookupTable.Add("tr", "application/x-troff");
                    FileExtensionToMimeTypeLookupTable.Add("tsi", "audio/tsp-audio");
                    FileExtensionToMimeTypeLookupTable.Add("tsp", "application/dsptype");
                    FileExtensionToMimeTypeLookupTable.Add("tsv", "text/tab-separated-values");
                    FileExtensionToMimeTypeLookupTable.Add("turbot", "image/florian");
                    // Gives the same text/plain as the fallback, so a .txt URL and an unknown
                    // extension receive the same Content-Type.
                    FileExtensionToMimeTypeLookupTable.Add("txt", "text/plain");
                    FileExtensionToMimeTypeLookupTable.Add("uil", "text/x-uil");
                    FileExtensionToMimeTypeLookupTable.Add("uni", "text/uri-list");
                    FileExtensionToMimeTypeLookupTable.Add("unis", "text/uri-list");
                    FileExtensionToMimeTypeLookupTable.Add("unv", "application/i-deas");
                    FileExtensionToMimeTypeLookupTable.Add("uri", "text/uri-list");
                    FileExtensionToMimeTypeLookupTable.Add("uris", "text/uri-list");
                    FileExtensionToMimeTypeLookupTable.Add("ustar", "multipart/x-ustar");
                    FileExtensionToMimeTypeLookupTable.Add("uu", "application/octet-stream");
                    FileExtensionToMimeTypeLookupTable.Add("uue", "text/x-uuencode");
                    FileExtensionToMimeTypeLookupTable.Add("vcd", "application/x-cdlink");
                    FileExtensionToMimeTypeLookupTable.Add("vcs", "text/x-vcalendar");
                    FileExtensionToMimeTypeLookupTable.Add("vda", "application/vda");
                    FileExtensionToMimeTypeLookupTable.Add("vdo", "video/vdo");
                    FileExtensionToMimeTypeLookupTable.Add("vew", "application/groupwise");
                    FileExtensionToMimeTypeLookupTable.Add("viv", "video/vivo");
                    FileExtensionToMimeTypeLookupTable.Add("vivo", "video/vivo");
                    FileExtensionToMimeTypeLookupTable.Add("vmd", "application/vocaltec-media-desc");
                    FileExtensionToMimeTypeLookupTable.Add("vmf", "application/vocaltec-media-file");
                    FileExtensionToMimeTypeLookupTable.Add("voc", "audio/voc");
                    FileExtensionToMimeTypeLookupTable.Add("vos", "video/vosaic");
                    FileExtensionToMimeTypeLookupTable.Add("vox", "audio/voxware");
                    FileExtensionToMimeTypeLookupTable.Add("vqe", "audio/x-twinvq-plugin");
                    FileExtensionToMimeTypeLookupTable.Add("vqf", "audio/x-twinvq");
                    FileExtensionToMimeTypeLookupTable.Add("vql", "audio/x-twinvq-plugin");
                    FileExtensionToMimeTypeLookupTable.Add("vrml", "application/x-vrml");
                    FileExtensionToMimeTypeLookupTable.Add("vrt", "x-world/x-vrt");
                    FileExtensionToMimeTypeLookupTable.Add("vsd", "application/x-visio");
                    FileExtensionToMimeTypeLookupTable.Add("vst", "application/x-visio");
                    FileExtensionToMimeTypeLookupTable.Add("vsw", "application/x-visio");
                    FileExtensionToMimeTypeLookupTable.Add("w60", "application/wordperfect6.0");
                    FileExtensionToMimeTypeLookupTable.Add("w61", "application/wordperfect6.1");
                    FileExtensionToMimeTypeLookupTable.Add("w6w", "application/msword");
                    FileExtensionToMimeTypeLookupTable.Add("wav", "audio/wav");
                    FileExtensionToMimeTypeLookupTable.Add("wb1", "application/x-qpro");
                    FileExtensionToMimeTypeLookupTable.Add("wbmp", "image/vnd.wap.wbmp");
                    FileExtensionToMimeTypeLookupTable.Add("web", "application/vnd.xara");
                    FileExtensionToMimeTypeLookupTable.Add("wiz", "application/msword");
                    FileExtensionToMimeTypeLookupTable.Add("wk1", "application/x-123");
                    FileExtensionToMimeTypeLookupTable.Add("wmf", "windows/metafile");
                    FileExtensionToMimeTypeLookupTable.Add("wml", "text/vnd.wap.wml");
                    FileExtensionToMimeTypeLookupTable.Add("wmlc", "application/vnd.wap.wmlc");
                    FileExtensionToMimeTypeLookupTable.Add("wmls", "text/vnd.wap.wmlscript");
                    FileExtensionToMimeTypeLookupTable.Add("wmlsc", "application/vnd.wap.wmlscriptc");
                    FileExtensionToMimeTypeLookupTable.Add("word", "application/msword");
                    FileExtensionToMimeTypeLookupTable.Add("wp", "application/wordperfect");
                    FileExtensionToMimeTypeLookupTable.Add("wp5", "application/wordperfect");
                    FileExtensionToMimeTypeLookupTable.Add("wp6", "application/wordperfect");
                    FileExtensionToMimeTypeLookupTable.Add("wpd", "application/wordperfect");
                    FileExtensionToMimeTypeLookupTable.Add("wq1", "application/x-lotus");
                    FileExtensionToMimeTypeLookupTable.Add("wri", "application/mswrite");
                    FileExtensionToMimeTypeLookupTable.Add("wrl", "application/x-world");
                    FileExtensionToMimeTypeLookupTable.Add("wrz", "model/vrml");
                    FileExtensionToMimeTypeLookupTable.Add("wsc", "text/scriplet");
                    FileExtensionToMimeTypeLookupTable.Add("wsrc", "application/x-wais-source");
                    FileExtensionToMimeTypeLookupTable.Add("wtk", "application/x-wintalk");
                    FileExtensionToMimeTypeLookupTable.Add("xbm", "image/x-xbitmap");
                    FileExtensionToMimeTypeLookupTable.Add("xdr", "video/x-amt-demorun");
                    FileExtensionToMimeTypeLookupTable.Add("xgz", "xgl/drawing");
                    FileExtensionToMimeTypeLookupTable.Add("xif", "image/vnd.xiff");
                    FileExtensionToMimeTypeLookupTable.Add("xl", "application/excel");
                    FileExtensionToMimeTypeLookupTable.Add("xla", "application/excel");
                    FileExtensionToMimeTypeLookupTable.Add("xlb", "application/excel");
                    FileExtensionToMimeTypeLookupTable.Add("xlc", "application/excel");
                    FileExtensionToMimeTypeLookupTable.Add("xld", "application/excel");
                    FileExtensionToMimeTypeLookupTable.Add("xlk", "application/excel");
                    FileExtensionToMimeTypeLookupTable.Add("xll", "application/excel");
                    FileExtensionToMimeTypeLookupTable.Add("xlm", "application/excel");
                    FileExtensionToMimeTypeLookupTable.Add("xls", "application/excel");
                    FileExtensionToMimeTypeLookupTable.Add("xlt", "application/excel");
                    FileExtensionToMimeTypeLookupTable.Add("xlv", "application/excel");
                    FileExtensionToMimeTypeLookupTable.Add("xlw", "application/excel");
                    FileExtensionToMimeTypeLookupTable.Add("xm", "audio/xm");
                    FileExtensionToMimeTypeLookupTable.Add("xml", "application/xml");
                    FileExtensionToMimeTypeLookupTable.Add("xmz", "xgl/movie");
                    FileExtensionToMimeTypeLookupTable.Add("xpix", "application/x-vnd.ls-xpix");
                    FileExtensionToMimeTypeLookupTable.Add("xpm", "image/xpm");
                    FileExtensionToMimeTypeLookupTable.Add("x-png", "image/png");
                    FileExtensionToMimeTypeLookupTable.Add("xsr", "video/x-amt-showrun");
                    FileExtensionToMimeTypeLookupTable.Add("xwd", "image/x-xwd");
                    FileExtensionToMimeTypeLookupTable.Add("xyz", "chemical/x-pdb");
                    FileExtensionToMimeTypeLookupTable.Add("z", "application/x-compress");
                    FileExtensionToMimeTypeLookupTable.Add("zip", "application/x-compressed");
                    FileExtensionToMimeTypeLookupTable.Add("zoo", "application/octet-stream");
                    // Last entry. The alphabetical order only helps reading, because Dictionary
                    // lookups do not depend on insertion order.
                    FileExtensionToMimeTypeLookupTable.Add("zsh", "text/x-script.zsh");
                    // Publishes the finished table. From here on, every instance and every later
                    // constructor call sees a non-null field and skips the build.
                    WebProcessorBase.FileExtensionToMimeTypeLookupTable = FileExtensionToMimeTypeLookupTable;
                }
            }
        }
    }
}
