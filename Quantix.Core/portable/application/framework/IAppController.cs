/*
 * Exposes a settable JSON string of map tile providers and a settable Run flag.
 */
namespace com.ixberel.portable.application.framework
{
    public interface IAppController
    {
        string MapTileProvidersJson { get; set; }
        bool Run { get; set; }
    }
}
