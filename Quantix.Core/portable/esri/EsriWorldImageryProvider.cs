/*
 * Configures the base provider for the World_Imagery MapServer map with no URL prefix, serving
 * 256-pixel JPEG tiles up to zoom 18. Its tile-package dictionary is static and created when the
 * type initializes, so all instances, including copies from GetNewInstance, share one set.
 */
using System.Collections.Concurrent;
using System.Composition;
using System.Net.Http;
using Newtonsoft.Json;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.esri
{
	public class EsriWorldImageryProvider : EsriMaptileProviderBase
  {
    protected const string WORLD_IMAGERY = "World_Imagery";
    /// <summary>
    /// Unlike in the streets and boundaries providers, this dictionary is set before any
    /// constructor runs.
    /// </summary>
    protected static ConcurrentDictionary<string, IEsriTpkMaptileProvider> tpkMaptileProviders = new ConcurrentDictionary<string, IEsriTpkMaptileProvider>();

    public EsriWorldImageryProvider(IEsriUserCredentials userCredentials, IIsolatedAppStorage isolatedAppStorage)
      : base(userCredentials, isolatedAppStorage)
    {
      Initialize();
    }

    public override string EsriMapName { get { return WORLD_IMAGERY; } }

    public override string EsriMapUrlPrefix { get { return ""; } }

    public override string EsriServerType { get { return "MapServer"; } }

    public override ConcurrentDictionary<string, IEsriTpkMaptileProvider> TpkMaptileProviders => tpkMaptileProviders;

    protected void Initialize()
    {
      InitializeUrls();

      Extension = "jpeg";
      ProviderName = "esri world imagery";
      Attribution = "esri world imagery";
      MaxZoom = 18;
      TileSize = 256;
    }

    public override IMaptileProvider GetNewInstance()
    {
      return new EsriWorldImageryProvider(userCredentials, isolatedAppStorage);
    }
  }
}
