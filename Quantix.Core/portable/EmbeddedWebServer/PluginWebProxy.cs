namespace com.ixberel.portable.EmbeddedWebServer
{
#region Using Directives

    using com.ixberel.portable.application.framework;
    using com.ixberel.portable.http;

#if __ANDROID__
    using System.Net.Http;
#endif
#if __IOS__
    using System.Net.Http;
#endif
#endregion Using Directives

    public class PluginWebProxy : PluginBase
    {
        #region Constructors
        public PluginWebProxy()
        {
            Attributes = new PluginAttributes(  siteName: "av",
                                                siteCode: "pgcs",
                                                pluginName: "web_proxy",
                                                pluginPriority: 1,
                                                pluginDescription: "Handles Proxy requests.");
        }
        #endregion Constructors

        #region IPlugin
        public override int Priority { get; set; } = 1;

        public override IPluginAttributes Attributes { get; }

        public override bool RequestCanBeProcessedByThisPlugin(ISimpleWebRequest webRequest)
        {
            return false;
        }
        #endregion IPlugin

        #region Creator
        public override IPlugin GetNewInstance()
        {
            return new PluginWebProxy();
        }
        #endregion Creator
    }
}
