/*
 * Exposes a plugin manager, which each IPlugin holds through its PluginManagerBase property.
 */
namespace com.ixberel.portable.http
{
    public interface IPluginManagerBase
    {
        IPluginManagerBase PluginManager { get;}
    }
}
