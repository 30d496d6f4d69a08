using System;
using System.IO;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.services;

namespace com.ixberel.portable.mef
{
    /// <summary>
    /// Serves tiles only from local storage; it has no download url, so a missing tile returns
    /// null.
    /// </summary>
    public class MaptilerProvider : MaptileProviderBase
    {
        public MaptilerProvider(IIsolatedAppStorage isolatedAppStorage)
            : base(isolatedAppStorage)
        {
            Initialize();
        }

        protected void Initialize()
        {
            //this is the localhost URl prefix (minus the host prefix of the actual localhost url)
            //also, this should match a pattern in the Js which expects all base map layer endpoints to be proxies of maptile_service
            LocalhostUrl = "/av.pgcs.overlays/api/tiles/maptiler/";

            //this show pattern if we don't have cached a tile we have a pattern for downloading it...
            DownloadSingleTileBaseUrl = null;

            //a .png or .jpeg or .jpg
            Extension = "png";

            //this is the identifier that "Dijit" or js code uses to determine which layer in the list of all layers corresponds
            // to the base map layer
            ProviderName = PROVIDER_MAPTILER;
            Attribution = "Tiles By Maptiler";

            //defauls for MaptilerSdk
            MaxZoom = 18;
            TileSize = 256;
        }

        protected override void OnRunStateChanged(bool runState)
        {

        }

        protected override MemoryStream ConditionallyRetrieveMaptileFromLocalCache(string webUrlStrippedOfGetParams)
        {
            return null;
        }

        /// <summary>
        /// Builds a fresh provider with the default settings, sharing the same storage; runtime
        /// changes are not copied.
        /// </summary>
        public override IMaptileProvider GetNewInstance()
        {
            return new MaptilerProvider(isolatedAppStorage);
        }

        public override void EnsureCoverage(IMaptileProviderManager maptileProviderManager, Tuple<double, double, double, double> northSouthEastWest, bool isInternetConnectionAvailable, bool estimateOnly = false, int padMeters = 0)
        {

        }

        public override void EnsureCoverage(IMaptileProviderManager maptileProviderManager, Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padMeters, bool isInternetConnectionAvailable,
            bool estimateOnly = false)
        {

        }

        /// <summary>
        /// Always false, so CheckCachedCoverageOnly reports no coverage for this provider.
        /// </summary>
        public override bool CheckExistingCoverage(Tuple<double, double, double, double> northSouthEastWest, int padMeters = 0)
        {
            return false;
        }

        public override bool CheckExistingCoverage(Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padMeters)
        {
            return false;
        }
    }
}
