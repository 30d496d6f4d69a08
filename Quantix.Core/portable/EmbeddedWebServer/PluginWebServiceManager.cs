namespace com.ixberel.portable.EmbeddedWebServer
{
#region Using Directives
    using System;
    using System.Collections.Generic;
    using System.Threading;
    
    using com.ixberel.portable.application.framework;
    using com.ixberel.portable.http;
    
    using Newtonsoft.Json.Linq;
    
#if __ANDROID__
    using System.Collections.Concurrent;
#endif
#if __IOS__
    using System.Collections.Concurrent;
#endif
#endregion Using Directives
    
    public class PluginWebServiceManager : PluginBase
    {
        #region Constructors
        public PluginWebServiceManager(IEnumerable<IWebService> webServices)
        {
            Attributes = new PluginAttributes( siteName: "av",
                                               siteCode: "pgcs",
                                               pluginName: "web_services",
                                               pluginPriority: 10,
                                               pluginDescription: "Handles servicing web APIs.");
            
            this.webServices = webServices;
        }
        #endregion Constructors
        #region IPlugin
        public override int Priority { get; set; } = 10;

        /// <summary>
        /// Only one web service manager, but the webs service it manages become running and not
        /// if they are asked to.
        /// </summary>
        public override bool Run
        {
            get { return run; }
            set
            {
                run = value;

                // Set all the services to the same running state as the manager.
                foreach (IWebService webService in webServices)
                {
                    webService.Run = value;
                }
            }
        }

        public override IPluginAttributes Attributes { get; }

        /// <summary>
        /// Is this the right kind of request for this plugin? Just see if the path is the same as the one for this plugin.
        /// </summary>
        /// <param name="webRequest"></param>
        /// <returns></returns>
        public override bool RequestCanBeProcessedByThisPlugin(ISimpleWebRequest webRequest)
        {
            lastConfirmedWebService = null;
            if (!webRequest.UrlStrippedOfGetParams.StartsWith(Attributes.UrlAttributes.BaseUrl))
            {
                // See if any of the children webservices can handle this request directly.
                foreach (IWebService webService in webServices)
                {
                    if (webRequest.UrlStrippedOfGetParams.StartsWith(webService.UrlAttributes.BaseUrl))
                    {
                        lastConfirmedWebService = webService;
                        return true;
                    }
                }
            }
            return false;
        }

        public override EnumHttpStatusCode ProcessRequest(ISimpleWebRequest webRequest, CancellationToken cancellationToken)
        {
            if (lastConfirmedWebService != null)
            {
                return lastConfirmedWebService.ProcessRequest(webRequest, cancellationToken);
            }
            else
            {
                WriteFailureHeaderAndBody(EnumHttpStatusCode.InternalError, webRequest.OutputStreamWriter);
                return EnumHttpStatusCode.InternalError;
            }
        }
        #endregion IPlugin

        public override IPlugin GetNewInstance()
        {
            return new PluginWebServiceManager(webServices);
        }

        //--- Protected State Fields ---------
        protected IEnumerable<IWebService> webServices;
        protected IWebService lastConfirmedWebService;
    }
}
