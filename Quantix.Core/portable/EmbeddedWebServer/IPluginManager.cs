/*
 * Exposes the sorted plugin list, a run switch, the web server port and a recycler list of running
 * plugins.
 */
using System.Collections.Generic;
using com.ixberel.portable.http;

namespace com.ixberel.portable.EmbeddedWebServer
{
    public interface IPluginManager
    {
        IList<IPlugin> SortedPlugins { get; }

        bool Run { get; set; }

        int WebServerPort { get; set; }

        IList<IPlugin> RunningPluginsRecycler { get; set; }
    }
}
