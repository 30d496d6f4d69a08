/*
 * A pluggable HTTP request handler: a caller asks RequestCanBeProcessedByThisPlugin before
 * ProcessRequest, and Run switches it on or off.
 */
using System.Threading;
using com.ixberel.portable.application.framework;

namespace com.ixberel.portable.http
{
    public interface IPlugin
    {
        IPluginAttributes Attributes { get;}

        int Priority { get; set; }

        bool Run { get; set; }

        IPluginManagerBase PluginManagerBase { get; set; }

        bool RequestCanBeProcessedByThisPlugin(ISimpleWebRequest simpleWebRequest);

        EnumHttpStatusCode ProcessRequest(ISimpleWebRequest webRequest, CancellationToken cancellationToken);

        /// <summary>
        /// PluginBase's default implementation throws NotSupportedException.
        /// </summary>
        IPlugin GetNewInstance();
    }
}
