/*
 * Configures the OpenStreetMap tile provider: requests under its localhost prefix are served from
 * isolated storage or downloaded from a tile server and then stored. It has no extra local cache
 * and no coverage support, so coverage calls do nothing and coverage checks report false.
 */
using System;
using System.IO;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.services;

namespace com.ixberel.portable.mef
{
    public class OpenStreetMapProvider : MaptileProviderBase
    {
        public OpenStreetMapProvider(IIsolatedAppStorage isolatedAppStorage)
            : base(isolatedAppStorage)
        {
            Initialize();
        }

        protected void Initialize()
        {
            // The manager routes to this provider every tile request whose path starts with this
            // prefix.
            LocalhostUrl = "/av.pgcs.overlays/api/tiles/a.tile.openstreetmap.org/";
            // When the QUANTIX_OSM_TILE_URL environment variable is set, it replaces the default
            // server, and GetDownloadUrlFromLocalhostUrl swaps the LocalhostUrl prefix for this
            // value.
            DownloadSingleTileBaseUrl = Environment.GetEnvironmentVariable("QUANTIX_OSM_TILE_URL") ?? "https://a.tile.openstreetmap.org/";
            Extension = "png";
            ProviderName = PROVIDER_OPEN_STREET_MAPS;
            Attribution = PROVIDER_OPEN_STREET_MAPS;

            MaxZoom = 18;
            TileSize = 256;
        }

        public override IMaptileProvider GetNewInstance()
        {
            return new OpenStreetMapProvider(isolatedAppStorage);
        }

        protected override void OnRunStateChanged(bool runState)
        {
        }

        protected override MemoryStream ConditionallyRetrieveMaptileFromLocalCache(string webUrlStrippedOfGetParams)
        {
            return null;
        }

        public override void EnsureCoverage(IMaptileProviderManager maptileProviderManager, Tuple<double, double, double, double> northSouthEastWest, bool isInternetConnectionAvailable, bool estimateOnly = false, 
            int padMeters = 0)
        {

        }

        public override void EnsureCoverage(IMaptileProviderManager maptileProviderManager, Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padMeters, bool isInternetConnectionAvailable,
            bool estimateOnly = false)
        {

        }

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
