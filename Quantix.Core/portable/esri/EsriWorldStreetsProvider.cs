/*
 * Configures the base provider for the World_Street_Map MapServer map with no URL prefix, serving
 * 256-pixel PNG tiles up to zoom 18. Its tile-package providers live in a static dictionary shared
 * by every instance of this class. The first Initialize call creates it, and the null check makes
 * later constructions reuse it.
 */
using System.Collections.Concurrent;
using System.Composition;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.esri
{
	public class EsriWorldStreetsProvider : EsriMaptileProviderBase
	{
    protected const string WORLD_STREETS = "World_Street_Map";

    public EsriWorldStreetsProvider(IEsriUserCredentials userCredentials, IIsolatedAppStorage isolatedAppStorage)
      : base(userCredentials, isolatedAppStorage)
    {
      Initialize();
    }

    protected static ConcurrentDictionary<string, IEsriTpkMaptileProvider> tpkMaptileProviders;

    public override string EsriMapName { get { return WORLD_STREETS; } }

    public override string EsriMapUrlPrefix { get { return ""; } }

    public override string EsriServerType { get { return "MapServer"; } }

    public override ConcurrentDictionary<string, IEsriTpkMaptileProvider> TpkMaptileProviders => tpkMaptileProviders;

    /// <summary>
    /// The new instance shares the same credentials, storage and static dictionary.
    /// </summary>
    public override IMaptileProvider GetNewInstance()
    {
      return new EsriWorldStreetsProvider(userCredentials, isolatedAppStorage);
    }

    protected void Initialize()
    {
      InitializeUrls();

      Extension = "png";
      ProviderName = "esri world streets";
      Attribution = "esri world streets";
      MaxZoom = 18;
      TileSize = 256;

      if (tpkMaptileProviders == null)
      {
        tpkMaptileProviders = new ConcurrentDictionary<string, IEsriTpkMaptileProvider>();
      }
    }

  }
}
