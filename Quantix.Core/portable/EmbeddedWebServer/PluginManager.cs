using System.Collections.Concurrent;
using System.Collections.Generic;

using com.ixberel.portable.http;
#if __ANDROID__
#endif
#if __IOS__
#endif


namespace com.ixberel.portable.EmbeddedWebServer
{
    public class PluginManager : PluginManagerBase, IPluginManager
    {
        public PluginManager(IEnumerable<IPlugin> builtInPlugins, IZipFileToLocalStorage zipFileToLocalStorage) : base(builtInPlugins, zipFileToLocalStorage)
        {
            pluginsInited = false;
        }
    }
}
