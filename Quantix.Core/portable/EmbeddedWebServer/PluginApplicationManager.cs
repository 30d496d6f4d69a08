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
#endif
#if __IOS__
#endif
#endregion Using Directives
    
    public class PluginApplicationManager : PluginBase
    {
        #region Constructors
        /// <summary>
        /// The same instance of all the web applications is shared across PluginApplicationManagers.
        /// </summary>
        /// <param name="applicationManager"></param>
        /// <param name="zipFileToLocalStorage"></param>
        /// <param name="appController"></param>
        public PluginApplicationManager(    IApplicationManager applicationManager,
                                            IZipFileToLocalStorage zipFileToLocalStorage,
                                            IAppController appController)
        {
            Attributes = new PluginAttributes(siteName: "av",
                                              siteCode: "pgcs",
                                              pluginName: "apps_manager",
                                              pluginPriority: 2,
                                              pluginDescription: "Handles servicing applications.");

            this.applicationManager = applicationManager;
            applications = this.applicationManager.Applications;
            this.zipFileToLocalStorage = zipFileToLocalStorage;
            this.appController = appController;
        }
        #endregion Constructors

        #region IPlugin
        public override int Priority { get; set; } = 10;

        /// <summary>
        /// Only one application manager, but the webs service it manages become running and not
        /// if they are asked to.
        /// </summary>
        public override bool Run
        {
            get { return run; }
            set
            {
                if (!value) Logger.Instance.LogMessage("PluginApplicationManager stopped running.");
                if (!run && value && !ensureZipFilesCopied)
                {
                    ensureZipFilesCopied = true;
                    zipFileToLocalStorage.EnsureApplicationZipFileResourcesAreLocallyAvailable(applications);
                }
                if (appController.Run != value)
                    appController.Run = value;
                run = value;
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
            lastConfirmedApplication = null;
            if (webRequest.UrlStrippedOfGetParams.StartsWith(Attributes.UrlAttributes.BaseUrl + "api/"))
            {
                return true;
            }
            else
            {
                // See if any of the applications can handle this request directly.
                foreach (IApplication application in applications)
                {
                    if (webRequest.UrlStrippedOfGetParams.StartsWith(application.UrlAttributes.BaseUrl + "api/"))
                    {
                        lastConfirmedApplication = application;
                        return true;
                    }
                }
            }
            return false;
        }

        public override EnumHttpStatusCode ProcessRequest(ISimpleWebRequest webRequest, CancellationToken cancellationToken)
        {
            if (lastConfirmedApplication != null)
                return lastConfirmedApplication.ProcessRequest(webRequest, cancellationToken);
            else
            {
                WriteFailureHeaderAndBody(EnumHttpStatusCode.InternalError, webRequest.OutputStreamWriter);
                return EnumHttpStatusCode.InternalError;
            }
        }
        #endregion IPlugin

        public override IPlugin GetNewInstance()
        {
            return new PluginApplicationManager(applicationManager, zipFileToLocalStorage, appController);
        }

        //--- Protected State Fields -------
        protected static bool ensureZipFilesCopied = false;
        protected IEnumerable<IApplication> applications;
        protected IApplication lastConfirmedApplication;
        protected IZipFileToLocalStorage zipFileToLocalStorage;
        protected IAppController appController;
        protected IApplicationManager applicationManager;
    }
}
