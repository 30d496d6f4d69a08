/*
 * Base for command-style web services such as HostDeviceApi and LoggerApi. The constructor fixes
 * the service URL from vendor, product and function names plus "ws". ProcessRequest turns each
 * request into a cmd string, taken from the query string for GET and DELETE or from the JSON body
 * for POST, and calls the handler registered for it in dispatcherTable. Subclasses register
 * handlers by overriding ConditionallyInitializeDispatcherTable, which runs each time Run is set
 * to true. Parsing and dispatch happen while holding a private lock, so one instance serves one
 * request at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using com.ixberel.portable.application.framework;
using Newtonsoft.Json;

namespace com.ixberel.portable.http
{
    public abstract class WebServiceBase : WebProcessorBase, IWebService
    {
        /// <summary>
        /// Maps a cmd string, matched case-sensitively, to the handler that writes the full
        /// response.
        /// </summary>
        protected IDictionary<string, ProcessHttpRequestInternal> dispatcherTable;

        /// <summary>
        /// Private here, unlike in PluginBase, so subclasses cannot take this lock; their handlers
        /// still run inside it because ProcessRequest holds it while invoking them.
        /// </summary>
        private readonly object lockObject;

        protected bool run;

        protected WebServiceBase(string vendorName, string productName, string functionName)
        {
            // The "ws" part is fixed for every web service; the three names come from the subclass
            // constructor.
            UrlAttributes = new UrlAttributes(vendorName, productName, functionName, "ws");
            dispatcherTable = new Dictionary<string, ProcessHttpRequestInternal>();
            lockObject = new object();
        }

        public IUrlAttributes UrlAttributes { get; }

        /// <summary>
        /// Within this class and its subclasses, this nested delegate hides the namespace-level one
        /// of the same name, so handler methods are checked against this signature.
        /// </summary>
        public delegate EnumHttpStatusCode ProcessHttpRequestInternal(ISimpleWebRequest simpleWebRequest,
            CancellationToken cancellationToken, IDictionary<string, string> requestJson);

        public virtual bool Run
        {
            get => run;
            // Table setup happens under the lock, before run changes; a false value only clears
            // the flag.
            set
            {
                lock (lockObject)
                {
                    if (value)
                    {
                        ConditionallyInitializeDispatcherTable();
                    }
                }

                run = value;
            }
        }

        /// <summary>
        /// Returns a dispatched handler's status unchanged, since the handler writes its own
        /// response; BadRequest and NotFound are written here at the end.
        /// </summary>
        public virtual EnumHttpStatusCode ProcessRequest(ISimpleWebRequest webRequest, CancellationToken cancellationToken)
        {
            var httpStatusCodeResult = EnumHttpStatusCode.Ok;
            lock (lockObject)
            {
                var cmd = "";
                IDictionary<string, string> jsonRequest = null;
                // PUT, HEAD and TRACE leave cmd empty, so they end as NotFound.
                switch (webRequest.RequestType)
                {
                    case EnumRequestType.Get:
                    case EnumRequestType.Delete:
                    {
                        //Get request
                        if (webRequest.GetParams.ContainsKey("cmd"))
                        {
                            webRequest.GetParams.TryGetValue("cmd", out cmd);
                        }
                        break;
                    }
                    case EnumRequestType.Options:
                    {
                        //Write the options header; it is the whole answer.
                        WriteOptionsHeader(webRequest.OutputStreamWriter);
                        return EnumHttpStatusCode.Ok;
                    }
                    case EnumRequestType.Post:
                    {
                        // A POST with no input reader has no body to read and gives BadRequest.
                        if (webRequest.InputStreamReader != null)
                        {
                            var inputStreamReader = webRequest.InputStreamReader;
                            //Get the size of the payload.
                            var requestContentLength = webRequest.ContentLength;
                            try
                            {
                                var requestBodyBuilder = new System.IO.MemoryStream();
                                var readBuffer = new byte[4096];
                                // Reads at most ContentLength bytes, in chunks of up to 4096, and
                                // stops early if the stream ends first.
                                var remaining = requestContentLength;
                                while (remaining > 0)
                                {
                                    var bytesRead = inputStreamReader.BaseStream.Read(readBuffer, 0, (int)Math.Min(readBuffer.Length, remaining));
                                    if (bytesRead <= 0)
                                    {
                                        break;
                                    }
                                    requestBodyBuilder.Write(readBuffer, 0, bytesRead);
                                    remaining -= bytesRead;
                                }
                                // Decodes only after all chunks are collected, so a multi-byte
                                // UTF-8 character split across two reads still decodes correctly.
                                var requestBodyString = Encoding.UTF8.GetString(requestBodyBuilder.ToArray());
                            
                                if (!string.IsNullOrEmpty(requestBodyString))
                                {
                                    // Accepts only a JSON object at the top level. For example,
                                    // {"cmd":"log"} gives cmd "log"; "{}" or "null" leave cmd
                                    // empty and end as NotFound; a top-level array throws and ends
                                    // as BadRequest.
                                    var userDefinedRequestJson = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestBodyString);
                                
                                    if (userDefinedRequestJson != null && userDefinedRequestJson.Count > 0)
                                    {
                                        jsonRequest = new Dictionary<string, string>();
                                        foreach (var keyValuePair in userDefinedRequestJson)
                                        {
                                            // ToString flattens each value: numbers give their
                                            // digits, true gives "True", nested structures give
                                            // JSON text, and a JSON null throws here and is caught
                                            // as BadRequest.
                                            jsonRequest.Add(keyValuePair.Key, keyValuePair.Value.ToString());
                                        }

                                        if (jsonRequest.ContainsKey("cmd"))
                                        {
                                            jsonRequest.TryGetValue("cmd", out cmd);
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Logs the exception; with the status now BadRequest, dispatch
                                // below is skipped.
                                httpStatusCodeResult = EnumHttpStatusCode.BadRequest;
                                Logger.Instance.LogException(e);
                            }
                        }
                        else
                        {
                            httpStatusCodeResult = EnumHttpStatusCode.BadRequest;
                        }
                        break;
                    }
                    case EnumRequestType.Put:
                    case EnumRequestType.Head:
                    case EnumRequestType.Trace:
                        break;
                    default:
                        // Reached only for an EnumRequestType value not listed above; the
                        // exception leaves the method with no response written.
                        throw new ArgumentOutOfRangeException();
                }

                if (httpStatusCodeResult == EnumHttpStatusCode.Ok)
                {
                    //Ok so far. Now we see if the request command is a key in the dispatcher table
                    if (!string.IsNullOrEmpty(cmd))
                    {
                        ProcessHttpRequestInternal dispatchFunctionCandidate = null;
                        // Handlers receive jsonRequest as null for GET and DELETE requests. A cmd
                        // with no entry, such as a misspelt one, gives NotFound.
                        if (dispatcherTable.TryGetValue(cmd, out dispatchFunctionCandidate))
                        {
                            return dispatchFunctionCandidate.Invoke(webRequest, cancellationToken, jsonRequest);
                        }
                        httpStatusCodeResult = EnumHttpStatusCode.NotFound;
                    }
                    else
                    {
                        httpStatusCodeResult = EnumHttpStatusCode.NotFound;
                    }
                }
            }

            WriteFailureHeaderAndBody(httpStatusCodeResult, webRequest.OutputStreamWriter);
            return httpStatusCodeResult;
        }

        protected virtual void ConditionallyInitializeDispatcherTable()
        {
            // Reads Count and does nothing else. Overrides register commands, checking Count first
            // as HostDeviceApi and LoggerApi do, since Dictionary.Add throws on a key added twice.
            _ = dispatcherTable.Count;
        }
    }
}
