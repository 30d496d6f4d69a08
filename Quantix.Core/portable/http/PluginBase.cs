/*
 * Base for plugins that answer HTTP requests by command name. ProcessRequest takes a cmd string
 * from the query string (GET, DELETE) or from a JSON POST body, looks it up in dispatcherTable and
 * calls the handler found there, which writes the response. Subclasses fill the table in
 * ConditionallyInitializeDispatcherTable, which runs when Run is set to true. They must also
 * override Attributes, since GetBaseUrlWebApi and RequestCanBeProcessedByThisPlugin read it. One
 * lock object guards table setup, URL matching and all request handling, so requests to one
 * instance are handled one at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using com.ixberel.portable.application.framework;
using Newtonsoft.Json;

namespace com.ixberel.portable.http
{
    public abstract class PluginBase : WebProcessorBase, IPlugin
    {
        /// <summary>
        /// Keyed by the cmd value, compared case-sensitively by the default string comparer.
        /// </summary>
        protected Dictionary<string, ProcessHttpRequestInternal> dispatcherTable;

        protected object lockObject;

        protected bool run;

        protected PluginBase()
        {
            lockObject = new object();
            dispatcherTable = new Dictionary<string, ProcessHttpRequestInternal>();
        }

        public virtual bool ResourceZipFileInstalledOnDevice { get; set; }

        public virtual IPluginAttributes Attributes => throw new NotSupportedException();

        public virtual IPlugin GetNewInstance()
        {
            throw new NotSupportedException();
        }

        public virtual bool Run
        {
            get => run;
            // The table is filled under the lock before the flag is set. Setting false leaves the
            // table as it is, so a later true finds it non-empty.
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

        public IPluginManagerBase PluginManagerBase { get; set; }

        /// <summary>
        /// Matches when the URL without query parameters begins with the API prefix from
        /// GetBaseUrlWebApi. It reads Attributes, so it throws NotSupportedException unless a
        /// subclass overrides that property.
        /// </summary>
        public virtual bool RequestCanBeProcessedByThisPlugin(ISimpleWebRequest webRequest)
        {
            lock (lockObject)
            {
                return webRequest.UrlStrippedOfGetParams.StartsWith(GetBaseUrlWebApi());
            }
        }

        /// <summary>
        /// Holds the lock for the whole request, including the handler call, and returns the
        /// handler's status unchanged. It writes a failure response itself only for BadRequest or
        /// NotFound.
        /// </summary>
        public virtual EnumHttpStatusCode ProcessRequest(ISimpleWebRequest webRequest, CancellationToken cancellationToken)
        {
            var httpStatusCodeResult = EnumHttpStatusCode.Ok;
            lock (lockObject)
            {
                var cmd = "";
                IDictionary<string, string> jsonRequest = null;
                // OPTIONS returns Ok at once. A missing cmd, an empty body, PUT, HEAD or TRACE
                // give NotFound. A null input reader or an exception while reading or parsing
                // gives BadRequest. An enum value outside these cases throws
                // ArgumentOutOfRangeException to the caller.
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
                            if (webRequest.InputStreamReader != null)
                            {
                                var inputStreamReader = webRequest.InputStreamReader;
                                //Get the size of the payload.
                                var requestContentLength = webRequest.ContentLength;
                                try
                                {
                                    var requestBodyBuilder = new System.IO.MemoryStream();
                                    var readBuffer = new byte[4096];
                                    // For example, a ContentLength of 10000 is read as 4096, 4096
                                    // and 1808 bytes. A ContentLength of 0 skips the loop, leaving
                                    // an empty body and so no cmd.
                                    var remaining = requestContentLength;
                                    // Reads at most ContentLength bytes, in chunks of up to 4096,
                                    // and stops early if the stream ends first.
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
                                    var requestBodyString = Encoding.UTF8.GetString(requestBodyBuilder.ToArray());

                                    if (!string.IsNullOrEmpty(requestBodyString))
                                    {
                                        // Throws for text that is not a JSON object, such as an
                                        // array, which the catch below turns into BadRequest. The
                                        // JSON literal null yields null and so no cmd.
                                        var userDefinedRequestJson = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestBodyString);

                                        if (userDefinedRequestJson != null && userDefinedRequestJson.Count > 0)
                                        {
                                            jsonRequest = new Dictionary<string, string>();
                                            foreach (var keyValuePair in userDefinedRequestJson)
                                            {
                                                // Every value is flattened to a string:
                                                // {"n":5,"ok":true} gives "5" and "True", and nested
                                                // objects and arrays become their JSON text. A JSON
                                                // null value makes ToString throw, ending in
                                                // BadRequest.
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
                        throw new ArgumentOutOfRangeException();
                }

                if (httpStatusCodeResult == EnumHttpStatusCode.Ok)
                {
                    //Ok so far. Now we see if the request command is a key in the dispatcher table
                    if (!string.IsNullOrEmpty(cmd))
                    {
                        ProcessHttpRequestInternal dispatchFunctionCandidate = null;
                        // A found handler is invoked with jsonRequest, which is null for GET and
                        // DELETE; an unknown cmd gives NotFound.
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

            // Reached with BadRequest or NotFound.
            WriteFailureHeaderAndBody(httpStatusCodeResult, webRequest.OutputStreamWriter);
            return httpStatusCodeResult;
        }

        public virtual int Priority { get; set; }

        protected string GetBaseUrlWebApi()
        {
            return Attributes.UrlAttributes.BaseUrl + "api/";
        }

        /// <summary>
        /// The default does nothing with the table; overrides add their commands. Because Run can
        /// be set to true repeatedly, an override that calls Dictionary.Add without checking Count
        /// would throw on the second call.
        /// </summary>
        protected virtual void ConditionallyInitializeDispatcherTable()
        {
            _ = dispatcherTable.Count;
        }
    }
}
