/*
 * Configures the base provider for the ESRI map named World_Transportation under the "Reference/"
 * prefix as a MapServer, serving 256-pixel PNG tiles up to zoom 18. Its tile-package providers
 * live in a static dictionary shared by every instance of this class, including those from
 * GetNewInstance. The first constructor to run creates that dictionary.
 */
using System.Collections.Concurrent;
using System.Composition;
using Newtonsoft.Json.Linq;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.esri
{
  public class EsriWorldBoundariesAndPlacesProvider : EsriMaptileProviderBase
  {
    protected const string WORLD_BOUNDARIES_AND_PLACES = "World_Transportation";

    public EsriWorldBoundariesAndPlacesProvider(IEsriUserCredentials userCredentials, IIsolatedAppStorage isolatedAppStorage)
      : base(userCredentials, isolatedAppStorage)
    {
      Initialize();
    }

    protected static ConcurrentDictionary<string, IEsriTpkMaptileProvider> tpkMaptileProviders;

    public override string EsriMapName { get { return WORLD_BOUNDARIES_AND_PLACES; } }

    public override string EsriMapUrlPrefix { get { return "Reference/"; } }

    public override string EsriServerType { get { return "MapServer"; } }

    public override ConcurrentDictionary<string, IEsriTpkMaptileProvider> TpkMaptileProviders => tpkMaptileProviders;

    /// <summary>
    /// The copy gets the same credentials and storage and sees the same static tile-package
    /// dictionary.
    /// </summary>
    public override IMaptileProvider GetNewInstance()
    {
      return new EsriWorldBoundariesAndPlacesProvider(userCredentials, isolatedAppStorage);
    }

    protected void Initialize()
    {
      InitializeUrls();

      Extension = "png";
      ProviderName = "esri world boundaries and places";
      Attribution = "esri world boundaries and places";
      MaxZoom = 18;
      TileSize = 256;

      if (tpkMaptileProviders == null)
      {
        tpkMaptileProviders = new ConcurrentDictionary<string, IEsriTpkMaptileProvider>();
      }
    }
  }
}
