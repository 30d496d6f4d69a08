/*
 * Contract for making sure the zipped resources of a set of applications and of the sorted plugins
 * are available in local storage.
 */
using System.Collections.Generic;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.http;

namespace com.ixberel.portable.EmbeddedWebServer
{
    public interface IZipFileToLocalStorage
    {
        void EnsureApplicationZipFileResourcesAreLocallyAvailable(IEnumerable<IApplication> applications);

        void EnsurePluginZipFileResourcesAreLocallyAvailable(IEnumerable<IPlugin> sortedPlugins);
    }
}
