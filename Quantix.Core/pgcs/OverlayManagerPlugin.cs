using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using com.ixberel.portable;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.http;
using com.ixberel.portable.mef;

namespace com.ixberel.pgcs
{
    /// <summary>
    /// Command name, JSON keys and URL paths shared by the plug-in and its clients.
    /// </summary>
    public class OverlayManagerKeys
    {
        public const string CMD_GET_MAP_TILE_PROVIDERS = "get_map_tile_providers";
        public const string KEY_MAPTILE_PROVIDERS = "tile_providers";
        public const string KEY_MAPTILE_PROVIDER_BASE_URL = "base_url";
        public const string KEY_MAPTILE_PROVIDER_DISPLAY_NAME = "display_name";

        /// <summary>
        /// C# constants may refer to one declared later, so this becomes one compile-time string
        /// ending in the storage path.
        /// </summary>
        public const string TILE_PROVIDER_BASE_URL = "http://localhost:8090" + TILE_STORAGE_BASE_URL;
        public const string TILE_STORAGE_BASE_URL = "/av.pgcs.overlays/api/tiles/";

        // Used only for the MapTileProvider that are stored on the local device or USB drive
        public const string KEY_MAPTILE_FOLDER = "folder";
        public const string KEY_MAPTILE_PROVIDER = "provider";
        public const string KEY_MAPTILE_EXTENSION = "extension";
        public const string KEY_MAPTILE_INFO = "maptile_info";
    }

    public class OverlayManagerPlugin : PluginBase
    {
        protected IHostDevice hostDevice;
        protected IMaptileProviderManager maptileProviderManager;
        protected IDictionary<string, IMaptileProvider> maptileProviders;

        public override int Priority { get; set; } = 1;

        public OverlayManagerPlugin(IMaptileProviderManager maptileProviderManager, IHostDevice hostDevice)
        {
            Attributes = new PluginAttributes("av", "pgcs", "overlays", 2, "Manages overlays.");

            this.maptileProviderManager = maptileProviderManager;
            this.hostDevice = hostDevice;
            maptileProviders = new Dictionary<string, IMaptileProvider>();

            // After the maptileProviderManager has been initialized, populate our
            // maptileProviders using the maptile providers that support base map layers.
            foreach (var provider in maptileProviderManager.GetMaptileProvidersForBaseMapLayers())
            {
                // Dictionary.Add throws on a duplicate ProviderName, so each base-map provider
                // needs a unique name. Each entry holds its own instance from GetNewInstance
                // rather than the manager's copy.
                maptileProviders.Add(provider.ProviderName, provider.GetNewInstance());
            }
        }

        public override Boolean Run
        {
            get
            {
                return run;
            }
            set
            {
                // Only an actual change is passed on, so setting the same value twice does not
                // restart or stop the provider manager.
                if (run != value)
                {
                    // Starting or stopping this plug-in always starts or stops the shared provider
                    // manager as well.
                    maptileProviderManager.Run = value;
                    if (value == false)
                    {
                        Logger.Instance.LogMessage("OverlayManagerPlugin stopped running.");
                    }
                    else
                    {
                        ConditionallyInitializeDispatcherTable();
                    }

                    run = value;
                }
            }
        }

        public override IPluginAttributes Attributes { get; }

        public override IPlugin GetNewInstance()
        {
            // The new instance shares the same manager and host device but builds its own provider
            // instances in the constructor.
            return new OverlayManagerPlugin(maptileProviderManager, hostDevice);
        }

        // We'll use the URL to select our MapTileProvider based on whether the URL
        // starts with the MapTileProvider's LocalhostUrl. We implement the Dependency
        // Injection pattern for our MapTileProviders here. During construction,
        // OverlayManagerPlugin declared its dependences and they are loaded by MEF.
        // We look up the dependency here, but it would also be easy to inject the
        // MapTileProviders during OverlayManagerPlugin construction.
        protected IMaptileProvider GetProviderFromLocalhostUrl(string localhostUrl)
        {
            // Returns the first provider in dictionary enumeration order whose LocalhostUrl
            // prefixes the URL. If one LocalhostUrl is a prefix of another, either may win.
            // Returns null when none match.
            return maptileProviders.Values.FirstOrDefault(provider => localhostUrl.StartsWith(provider.LocalhostUrl));
        }

        // Override the ProcessRequest here because we want to return an image file as a stream
        public override EnumHttpStatusCode ProcessRequest(ISimpleWebRequest webRequest, CancellationToken cancellationToken)
        {
            // Stays InternalServerError when an exception escapes before a status is set.
            var result = EnumHttpStatusCode.InternalServerError;
            // Special handling for serving up map tiles. Use a plugin base URL
            // to automatically route the request here.
            lock (lockObject)
            {
                // Only parameterless GETs under the tile path are served here. Everything else,
                // commands included, goes to the base handler, and returning from inside the lock
                // still releases it.
                if (webRequest.IsParameterlessGet && webRequest.UrlStrippedOfGetParams.StartsWith(OverlayManagerKeys.TILE_STORAGE_BASE_URL))
                {
                    try
                    {
                        // Each tile response closes the connection.
                        webRequest.KeepAlive = false;  // Because it can take multiple tile requests to load a single page

                        // Use the URL to select our MapTileProvider based on whether the URL
                        // starts with the MapTileProvider's LocalhostUrl. We implement the Dependency
                        // Injection pattern for our MapTileProviders here. During construction,
                        // OverlayManagerPlugin declared its dependences and they are loaded by MEF.
                        // We look up the dependency here, but it would also be easy to inject the
                        // MapTileProviders during OverlayManagerPlugin construction.
                        var maptileProvider = GetProviderFromLocalhostUrl(webRequest.UrlStrippedOfGetParams);
                        if (maptileProvider != null)
                        {
                            var imageFileStream = maptileProvider.RetrieveMaptile(webRequest.UrlStrippedOfGetParams, hostDevice.HasInternetConnection);

                            if (imageFileStream != null && imageFileStream.Length > 0)
                            {
                                try
                                {
                                    // Rewinds in case the provider left the position at the end
                                    // after filling the stream. Otherwise CopyTo would send
                                    // nothing after a header that already promised Length bytes.
                                    imageFileStream.Seek(0, SeekOrigin.Begin);

                                    // The content length comes from the stream and the content
                                    // type from the URL extension, so both describe the same tile
                                    // that is copied below.
                                    base.WriteSuccessHeaderAndCloseConnection(webRequest.OutputStreamWriter, Convert.ToString(imageFileStream.Length), base.GetContentTypeFromUrlExtension(webRequest));

                                    // Use CopyTo to stream the graphic file to the browser
                                    imageFileStream.CopyTo(webRequest.OutputStreamWriter.BaseStream);
                                    webRequest.OutputStreamWriter.Flush();
                                    result = EnumHttpStatusCode.OK;
                                }
                                catch (Exception e)
                                {
                                    Logger.Instance.LogException(e);
                                }

                                // Runs whether or not the copy succeeded, so a failed write still
                                // releases the tile stream.
                                imageFileStream.Dispose();
                                imageFileStream = null;
                            }
                            else
                            {
                                // A null or empty stream both count as a missing tile.
                                result = EnumHttpStatusCode.NotFound;
                                // Close after any failure response.
                                base.WriteFailureHeaderAndBody(result, webRequest.OutputStreamWriter);
                            }
                        }
                        else
                        {
                            result = EnumHttpStatusCode.NotFound;
                            base.WriteFailureHeaderAndBody(result, webRequest.OutputStreamWriter);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogException(ex);
                    }
                }
                else
                {
                    // Or pass the request to the default handler.
                    return base.ProcessRequest(webRequest, cancellationToken);
                }
            }

            return result;
        }

        protected EnumHttpStatusCode GetMapTileProviders(ISimpleWebRequest webRequest, CancellationToken cancellationToken, IDictionary<string, string> jsonDictionary)
        {
            // NotFound stays the result for a cancelled request, a non-GET request, or an unknown
            // or empty command. In each of those cases the failure header is written below.
            EnumHttpStatusCode result = EnumHttpStatusCode.NotFound;

            if (!cancellationToken.IsCancellationRequested)
            {
                if (webRequest.RequestType == EnumRequestType.Get)
                {
                    var command = base.GetCommand(webRequest.GetParams);

                    // By convention, get commands returns some data, although it's not restful...
                    if (!String.IsNullOrEmpty(command) && command.Equals(OverlayManagerKeys.CMD_GET_MAP_TILE_PROVIDERS))
                    {
                        result = EnumHttpStatusCode.OK;
                        string jsonString = maptileProviderManager.GetMaptileProvidersForBaseMapLayersJson();
                        // The header length is the string's UTF-8 byte count.
                        base.WriteSuccessHeader(webRequest.OutputStreamWriter, System.Text.Encoding.UTF8.GetByteCount(jsonString).ToString(), "application/json");
                        webRequest.OutputStreamWriter.Write(jsonString);
                        webRequest.OutputStreamWriter.Flush();
                    }
                }
            }

            if (result != EnumHttpStatusCode.OK)
            {
                base.WriteFailureHeaderAndBody(result, webRequest.OutputStreamWriter);
            }

            return result;
        }

        protected override void ConditionallyInitializeDispatcherTable()
        {
            // We don't need a dispatcher table when serving up map files
            if (dispatcherTable.Count == 0)
            {
                dispatcherTable.Add(OverlayManagerKeys.CMD_GET_MAP_TILE_PROVIDERS, GetMapTileProviders);
            }
        }
    }
}
