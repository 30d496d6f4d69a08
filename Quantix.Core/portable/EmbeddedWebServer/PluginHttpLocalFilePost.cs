/*
 * Plugin that accepts POST requests addressed to a local host and answers each one with a success
 * header; the request body is never read or stored.
 */
using System;
using System.Linq;
using System.Threading;

using com.ixberel.portable.application.framework;
using com.ixberel.portable.http;
using Newtonsoft.Json.Linq;

namespace com.ixberel.portable.EmbeddedWebServer
{
    public class PluginHttpLocalFilePost : PluginBase
    {
        private const string LOCAL_STORAGE_BASE_PATH = "/";

        public PluginHttpLocalFilePost()
        {
            Attributes = new PluginAttributes(  siteName: "av",
                                                siteCode: "pgcs",
                                                pluginName: "httpfilepost",
                                                pluginPriority: 1,
                                                pluginDescription: "Handles HTTP POST file requests.");
        }

        #region IPlugin
        public override IPluginAttributes Attributes { get; }

        /// <summary>
        /// Is this the right kind of request for this plugin?
        /// </summary>
        /// <param name="simpleWebRequest"></param>
        /// <returns></returns>
        public override bool RequestCanBeProcessedByThisPlugin(ISimpleWebRequest simpleWebRequest)
        {
            return IsSimplePostFileRequest(simpleWebRequest);
        }

        /// <summary>
        /// Creates the ok success header if all goes as expected, and
        /// creates the appropriate headers and content for any failures.
        /// </summary>
        /// <param name="webRequest"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public override EnumHttpStatusCode ProcessRequest(ISimpleWebRequest webRequest, CancellationToken cancellationToken)
        {
            var errorCode = EnumHttpStatusCode.OK;
            if (errorCode != EnumHttpStatusCode.OK)
            {
                WriteFailureHeaderAndBody(errorCode, webRequest.OutputStreamWriter);
            }
            else
            {
                WriteSuccessHeader(webRequest.OutputStreamWriter, "0", String.Empty);
            }

            return errorCode;
        }
        #endregion IPlugin

        /// <summary>
        /// The plugin manager calls this for each plugin still running when it builds a set of
        /// per-request plugin instances, so each set gets its own fresh object.
        /// </summary>
        public override IPlugin GetNewInstance()
        {
            return new PluginHttpLocalFilePost();
        }
        protected bool IsSimplePostFileRequest(ISimpleWebRequest simpleWebRequest)
        {
            if (!simpleWebRequest.Host.ToLower().Contains("Localhost".ToLower()) &&
                !(simpleWebRequest.Host.Contains("127.0.0.1") && !GetContentTypeFromUrlExtension(simpleWebRequest).Equals("application/json")))
            {
                return false;
            }

            // Once the host check passes, the HTTP method alone decides, and only POST is
            // accepted.
            return simpleWebRequest.RequestType == EnumRequestType.POST;
        }
    }
}
