/*
 * Turns the request line and headers read from an ISimpleWebRequest's input stream into fields on
 * that same request, and reports the outcome through its ParseResult status instead of a return
 * value. ParseRequest sets ParseResult to OK, then reads and checks the request line (method,
 * target, HTTP version), decoding the query string into GetParams for GET and POST. Each failed
 * check replaces the status, and later stages run only while it is still OK. Only then does
 * ReadHeaders read header lines up to the blank line, filling typed properties and Headers, and
 * its result, possibly SwitchingProtocols for a WebSocket handshake, becomes the final status.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.http;

namespace com.ixberel.portable.EmbeddedWebServer
{
    /// <summary>
    /// </summary>
    public class WebRequestParser : WebBase, IWebRequestParser
    {
        /// <summary>
        /// </summary>
        /// <param name="webRequest" > </param>
        /// <param name="cancellationToken" > </param>
        public void ParseRequest(ISimpleWebRequest webRequest, CancellationToken cancellationToken)
        {
            // Later checks can only replace OK with an error status, and each later stage first
            // checks for OK, so an early failure normally decides the result.
            webRequest.ParseResult = EnumHttpStatusCode.OK;
            string rawHttpRequest = webRequest.InputStreamReader.ReadLineWithCancellation(cancellationToken);
            // A null or empty first line is reported as RequestTimeout rather than BadRequest.
            if (string.IsNullOrEmpty(rawHttpRequest))
            {
                webRequest.ParseResult = EnumHttpStatusCode.RequestTimeout;
                return;
            }

            // If cancellation has been requested by now, the line that was read is not parsed and
            // the result is BadRequest.
            if (cancellationToken.IsCancellationRequested)
            {
                webRequest.ParseResult = EnumHttpStatusCode.BadRequest;
                return;
            }

            string[] rawSplit = rawHttpRequest.Split(' ');
            // The request line must split on single spaces into exactly three parts: "GET
            // /index.html HTTP/1.1" gives method, target and version, while an unencoded space
            // inside the target adds a part and fails.
            if (rawSplit.Length != 3)
            {
                Logger.Instance.LogMessage("Bad Request: " + rawHttpRequest);
                webRequest.ParseResult = EnumHttpStatusCode.BadRequest;
            }
            else
            {
                Logger.Instance.LogMessage(string.Format("Web Request: {0} {1}", rawSplit[0], rawSplit[1]));
            }

            if (webRequest.ParseResult == EnumHttpStatusCode.OK)
            {
                // rawSplit[2] HTTP/1.0
                try
                {
                    // Strips the "HTTP/" prefix and parses the rest, so "HTTP/1.1" becomes version
                    // 1.1. Text that Version.Parse rejects, such as "HTTP/1", ends in the catch as
                    // BadRequest.
                    webRequest.ProtocolVersion = Version.Parse(rawSplit[2].Replace("HTTP/", ""));
                    // Versions that parse but are below WebBase.ProtocolVersion10 are refused.
                    if (webRequest.ProtocolVersion < WebBase.ProtocolVersion10)
                    {
                        webRequest.ParseResult = EnumHttpStatusCode.BadRequest;
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.LogException(e);
                    webRequest.ParseResult = EnumHttpStatusCode.BadRequest;
                }

                // The method is uppercased and compared with the enum member names, so "get" and
                // "Get" are accepted. Only GET, POST, HEAD and OPTIONS are recognised. This step
                // runs even after a version failure, and an unknown method then replaces that
                // BadRequest with MethodNotAllowed.
                string requestType = rawSplit[0].ToUpper();
                if (requestType.Equals(nameof(EnumRequestType.GET)))
                {
                    webRequest.RequestType = EnumRequestType.GET;
                }
                else if (requestType.Equals(nameof(EnumRequestType.POST)))
                {
                    webRequest.RequestType = EnumRequestType.POST;
                }
                else if (requestType.Equals(nameof(EnumRequestType.HEAD)))
                {
                    webRequest.RequestType = EnumRequestType.HEAD;
                }
                else if (requestType.Equals(nameof(EnumRequestType.OPTIONS)))
                {
                    webRequest.RequestType = EnumRequestType.OPTIONS;
                }
                else
                {
                    webRequest.RequestType = EnumRequestType.NULL;
                    webRequest.ParseResult = EnumHttpStatusCode.MethodNotAllowed;
                }

                if (webRequest.ParseResult == EnumHttpStatusCode.OK)
                {
                    // RawUrl keeps the whole decoded target, including any query.
                    // UrlStrippedOfGetParams starts as the same text and is cut down to the path
                    // only for GET and POST, so for HEAD and OPTIONS it still holds the query.
                    webRequest.RawUrl = WebUtility.UrlDecode(rawSplit[1]);
                    webRequest.UrlStrippedOfGetParams = webRequest.RawUrl;

                    // An empty target, as in "GET  HTTP/1.1" with two spaces, still splits into
                    // three parts and is rejected here.
                    if (string.IsNullOrEmpty(webRequest.UrlStrippedOfGetParams))
                    {
                        webRequest.ParseResult = EnumHttpStatusCode.BadRequest;
                    }
                    else if (webRequest.RequestType == EnumRequestType.GET || webRequest.RequestType == EnumRequestType.POST)
                    {
                        // The query is split from the still-encoded target, so an encoded question
                        // mark (%3F) stays in the path instead of starting a query. The path and
                        // the pairs are decoded only after splitting.
                        string[] rawSplit2 = rawSplit[1].Trim().Split('?');
                        webRequest.UrlStrippedOfGetParams = WebUtility.UrlDecode(rawSplit2[0]);

                        // One part means there is no query and two mean path plus query; a second
                        // literal '?' gives three or more parts and BadRequest.
                        switch (rawSplit2.Length)
                        {
                            case 1:
                                break;

                            case 2:
                                // /page22/index.html?one=two&three=four
                                string[] rawSplit3 = rawSplit2[1].Trim().Split('&');
                                // Pairs go straight into the request's own GetParams dictionary,
                                // so pairs accepted before a malformed one stay there.
                                Dictionary<string, string> getparams = webRequest.GetParams;

                                foreach (string t in rawSplit3)
                                {
                                    string[] rawSplit4 = t.Trim().Split('=');
                                    // Each pair needs exactly one '=': "one=two&three=four" yields
                                    // one→two and three→four, while "flag" or "a=b=c" sets
                                    // BadRequest. Names and values are trimmed, then URL-decoded.
                                    if (rawSplit4.Length == 2)
                                    {
                                        getparams.Add(WebUtility.UrlDecode(rawSplit4[0].Trim()), WebUtility.UrlDecode(rawSplit4[1].Trim()));
                                    }
                                    else
                                    {
                                        webRequest.ParseResult = EnumHttpStatusCode.BadRequest;
                                        // This break leaves only the foreach; the break after the
                                        // loop then leaves the switch.
                                        break;
                                    }
                                }
                                break;

                            default:
                                webRequest.ParseResult = EnumHttpStatusCode.BadRequest;
                                break;
                        }
                    }
                }
            }

            // True for GET or HEAD when stripping left the URL equal to RawUrl, meaning there is
            // no query: "/a" gives true, "/a?b=c" gives false. A HEAD URL is never stripped, so
            // every HEAD request counts.
            webRequest.IsParameterlessGet = (webRequest.RequestType == EnumRequestType.GET || webRequest.RequestType == EnumRequestType.HEAD)
                && webRequest.UrlStrippedOfGetParams.Equals(webRequest.RawUrl);

            if (webRequest.ParseResult == EnumHttpStatusCode.OK)
            {
                // Headers are read only after a fully valid request line, and their result
                // replaces ParseResult; this is how SwitchingProtocols reaches the caller.
                webRequest.ParseResult = ReadHeaders(webRequest, cancellationToken);
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="dateTime" > </param>
        /// <returns > </returns>
        protected DateTime ParseDateTime(string dateTime)
        {
            // Any text that DateTime.Parse rejects leaves the current UTC time, so a malformed
            // date never fails the request.
            DateTime value = DateTime.UtcNow;
            try
            {
                value = DateTime.Parse(dateTime);
            }
            catch (Exception)
            {
                // ignored
            }

            return value;
        }

        /// <summary>
        /// </summary>
        /// <param name="simpleWebRequest" > </param>
        /// <param name="cancellationToken" > </param>
        /// <returns > </returns>
        protected EnumHttpStatusCode ReadHeaders(ISimpleWebRequest simpleWebRequest, CancellationToken cancellationToken)
        {
            EnumHttpStatusCode returnValue = EnumHttpStatusCode.OK;

            // clear header list before getting new headers
            simpleWebRequest.ClearHeaderList();
            string headerLine;

            // Reads until the blank line that ends the headers. A null line also ends the loop and
            // keeps the status OK, so headers cut off by the end of the stream are still accepted.
            while ((headerLine = simpleWebRequest.InputStreamReader.ReadLineWithCancellation(cancellationToken)) != null)
            {
                // end of headers is an empty line
                if (headerLine.Equals(string.Empty))
                {
                    returnValue = EnumHttpStatusCode.OK;
                    break;
                }

                // A line without a colon fails the whole request as BadRequest and stops reading;
                // headers already stored stay in place.
                int separator = headerLine.IndexOf(':');
                if (separator == -1)
                {
                    // There's supposed to be a colon in every header, I think.
                    returnValue = EnumHttpStatusCode.BadRequest;
                    break;
                }

                // The name is cut at the first colon, trimmed, and stripped of inner spaces, so "
                // Content Type : x" gives the key "ContentType".
                string keyString = headerLine.Substring(0, separator).Trim().Replace(" ", "");

                // There could be any amount of whitespace between the colon and the start of the value.
                int valueStart = separator + 1;
                while (valueStart < headerLine.Length && headerLine[valueStart] == ' ') valueStart++;
                // The value begins after any spaces that follow the colon and keeps later colons
                // and trailing text, so "Host:   localhost:8080" yields "localhost:8080".
                string valueString = headerLine.Substring(valueStart, headerLine.Length - valueStart);

                // Keep-alive is detected without regard to case, but only for that exact value, so
                // "keep-alive, Upgrade" does not set KeepAlive.
                if (keyString.ToLower().Trim().Equals("connection") && valueString.ToLower().Trim().Equals("keep-alive"))
                {
                    simpleWebRequest.KeepAlive = true;
                }

                // Name comparisons from here on are case-sensitive: a "host" header is kept only
                // in Headers and leaves Host empty.
                if (keyString.Equals("Host"))
                {
                    simpleWebRequest.Host = valueString;
                }
                else if (keyString.Equals("Transfer-Encoding")) // chunked
                {
                    simpleWebRequest.TransferEncoding = valueString;
                }
                else if (keyString.Equals("Accept"))
                {
                    simpleWebRequest.Accept = valueString;
                }
                else if (keyString.Equals("Accept-Charset")) // iso-8859-1,utf-8;q=0.7,*;q=0.3
                {
                    simpleWebRequest.AcceptCharset = valueString;
                }
                else if (keyString.Equals("Accept-Language")) // en-US,en;q=0.8
                {
                    simpleWebRequest.AcceptLanguage = valueString;
                }
                else if (keyString.Equals("Accept-Encoding")) // gzip,deflate,sdch
                {
                    simpleWebRequest.AcceptEncoding = valueString;
                }
                else if (keyString.Equals("Referer"))
                {
                    simpleWebRequest.Referer = valueString;
                }
                else if (keyString.Equals("User-Agent")) // Mozilla/5.0 (Windows NT 6.1) AppleWebKit/535.2 (KHTML, like Gecko) Chrome/15.0.874.121 Safari/535.2
                {
                    simpleWebRequest.UserAgent = valueString;
                }
                else if (keyString.Equals("Content-Type")) // application/x-www-form-urlencoded
                {
                    simpleWebRequest.ContentType = valueString;
                }
                else if (keyString.Equals("Referer"))
                {
                    simpleWebRequest.Referer = valueString;
                }
                else if (keyString.Equals("Connection"))
                {
                    simpleWebRequest.Connection = valueString;
                }
                else if (keyString.Equals("Content-Length"))
                {
                    simpleWebRequest.ContentLengthString = valueString;
                }
                else if (keyString.Equals("Content-Type"))
                {
                    simpleWebRequest.ContentType = valueString;
                }
                else if (keyString.Equals("If-Modified-Since"))
                {
                    // date format Tue, 03 Jul 2012 10:45:19 GMT
                    simpleWebRequest.IfModifiedSince = ParseDateTime(valueString);
                }
                else if (keyString.Equals("Transfer-Encoding"))
                {
                    simpleWebRequest.TransferEncoding = valueString;
                }
                else if (keyString.Equals("Expect"))
                {
                    simpleWebRequest.Expect = valueString;
                }
                else if (keyString.Equals("Range")) // Range: bytes=0-1023
                {
                    // Only a value containing "bytes=" sets IsRange. Those six characters are
                    // removed and only the first comma-separated range is used:
                    // "bytes=0-1023,2048-" gives start 0 and end 1023, while "bytes=500-" gives
                    // start 500 and leaves RangeEnd unchanged.
                    if (valueString.Contains("bytes="))
                    {
                        simpleWebRequest.IsRange = true;
                        valueString = valueString.Remove(valueString.IndexOf("bytes="), 6);
                        string[] range = valueString.Split(',')[0].Split('-');
                        simpleWebRequest.RangeStart = Convert.ToInt64(range[0]);
                        if (range.Length == 2 && range[1] != "")
                        {
                            simpleWebRequest.RangeEnd = Convert.ToInt64(range[1]);
                        }
                    }
                }
                else if (keyString.Equals("Upgrade"))
                {
                    simpleWebRequest.Upgrade = valueString;
                } // WebSocket
                else if (keyString.Equals("Sec-WebSocket-Key")) // WebSocket
                {
                    simpleWebRequest.WebSocketKey = valueString;
                } // WebSocket
                else if (keyString.Equals("Sec-WebSocket-Version")) // WebSocket
                {
                    simpleWebRequest.WebSocketVersion = valueString;
                } // WebSocket
                else if (keyString.Equals("Sec-WebSocket-Protocol")) // WebSocket
                {
                    simpleWebRequest.WebSocketProtocol = valueString;
                }

                // Every header, recognised or not, is also stored in Headers under its normalised
                // key.
                simpleWebRequest.Headers.Add(keyString, valueString);
            }

            // RFC 2616 The Host request-header field (section 14.23) MUST accompany all HTTP/1.1 requests.
            if (simpleWebRequest.ProtocolVersion.Equals(ProtocolVersion11) && string.IsNullOrEmpty(simpleWebRequest.Host))
            {
                returnValue = EnumHttpStatusCode.BadRequest;
            }

            // A WebSocket handshake needs an OK result, a Connection value that contains "upgrade"
            // in any case (so "keep-alive, Upgrade" qualifies), an Upgrade value equal to
            // "websocket" ignoring case, and a non-empty key and version.
            if (returnValue == EnumHttpStatusCode.OK
                && simpleWebRequest.Connection.ToLower().Contains("Upgrade".ToLower())
                && simpleWebRequest.Upgrade.ToLower().Equals("websocket".ToLower())
                && !string.IsNullOrEmpty(simpleWebRequest.WebSocketKey)
                && !string.IsNullOrEmpty(simpleWebRequest.WebSocketVersion))
            {
                returnValue = EnumHttpStatusCode.SwitchingProtocols;
            }

            return returnValue;
        }
    }
}
