/*
 * Holds one tile-package download: the storage, manager and provider to report to, the requested
 * WGS84 box, the endpoint and local paths, and whether only an estimate is wanted. Each
 * constructor pads the box, then formats the four padded values and hashes the text into ID.
 * Requests for the same padded box therefore share an ID within one process.
 */
using com.ixberel.portable.mef;
using System;
using System.Text;

namespace com.ixberel.portable.esri
{
    class EsriMaptileDownloadRequest
    {
        /// <summary>
        /// Pads every side by one distance in meters, which is kept in PadMeters.
        /// </summary>
        internal EsriMaptileDownloadRequest(
                IsolatedStorage.IIsolatedAppStorage isolatedAppStorage,
                IMaptileProviderManager maptileProviderManager,
                EsriMaptileProviderBase esriMaptileProvider,
                Tuple<double, double, double, double> northSouthEastWest,
                bool estimateOnly,
                string urlExportTiles,
                string urlIsolatedStorageTpkProvidersBase,
                string urlIsolatedStorageTpkDownload,
                string urlEstimateExportTilesSize,
                int padMeters = 0)
        {
            this.IsolatedAppStorage = isolatedAppStorage;
            this.MaptileProviderManager = maptileProviderManager;
            this.EsriMaptileProvider = esriMaptileProvider;
            this.NorthSouthEastWest = northSouthEastWest;
            this.EstimateOnly = estimateOnly;
            this.UrlExportTiles = urlExportTiles;
            this.UrlIsolatedStorageTpkProvidersBase = urlIsolatedStorageTpkProvidersBase;
            this.UrlIsolatedStorageTpkDownload = urlIsolatedStorageTpkDownload;
            this.UrlEstimateExportTilesSize = urlEstimateExportTilesSize;
            PadMeters = padMeters;
            // ID is built from the padded box, not the requested one.
            NorthSouthEastWestPadded = new GlobalMercator(256).PadBoundingBox(NorthSouthEastWest, (double)PadMeters);
            StringBuilder str = new StringBuilder(4);
            // Each value gets at most eight decimals, and no separator goes between values. A
            // padded box of (47.5, 47.25, -122.1, -122.3) gives "47.547.25-122.1-122.3".
            str.Append(NorthSouthEastWestPadded.Item1.ToString("#.########"));
            str.Append(NorthSouthEastWestPadded.Item2.ToString("#.########"));
            str.Append(NorthSouthEastWestPadded.Item3.ToString("#.########"));
            str.Append(NorthSouthEastWestPadded.Item4.ToString("#.########"));
            // Boxes whose padded values round alike at eight decimals get the same ID.
            ID = str.ToString().GetHashCode();
            
        }

        /// <summary>
        /// Takes one padding value per side. PadMeters stays zero here, and the padding shows only
        /// through NorthSouthEastWestPadded.
        /// </summary>
        internal EsriMaptileDownloadRequest(
                IsolatedStorage.IIsolatedAppStorage isolatedAppStorage,
                IMaptileProviderManager maptileProviderManager,
                EsriMaptileProviderBase esriMaptileProvider,
                Tuple<double, double, double, double> northSouthEastWest,
                bool estimateOnly,
                string urlExportTiles,
                string urlIsolatedStorageTpkProvidersBase,
                string urlIsolatedStorageTpkDownload,
                string urlEstimateExportTilesSize,
                Tuple<double, double, double, double> padMeters)
        {
            this.IsolatedAppStorage = isolatedAppStorage;
            this.MaptileProviderManager = maptileProviderManager;
            this.EsriMaptileProvider = esriMaptileProvider;
            this.NorthSouthEastWest = northSouthEastWest;
            this.EstimateOnly = estimateOnly;
            this.UrlExportTiles = urlExportTiles;
            this.UrlIsolatedStorageTpkProvidersBase = urlIsolatedStorageTpkProvidersBase;
            this.UrlIsolatedStorageTpkDownload = urlIsolatedStorageTpkDownload;
            this.UrlEstimateExportTilesSize = urlEstimateExportTilesSize;
            // Uses the same formatting and hashing as the other constructor, so ID depends only on
            // the padded box, whichever constructor built it.
            NorthSouthEastWestPadded = new GlobalMercator(256).PadBoundingBox(NorthSouthEastWest, padMeters);
            StringBuilder str = new StringBuilder(4);
            str.Append(NorthSouthEastWestPadded.Item1.ToString("#.########"));
            str.Append(NorthSouthEastWestPadded.Item2.ToString("#.########"));
            str.Append(NorthSouthEastWestPadded.Item3.ToString("#.########"));
            str.Append(NorthSouthEastWestPadded.Item4.ToString("#.########"));
            ID = str.ToString().GetHashCode();
        }

        public IsolatedStorage.IIsolatedAppStorage IsolatedAppStorage { get; }
        public EsriMaptileProviderBase EsriMaptileProvider { get; }
        public IMaptileProviderManager MaptileProviderManager { get; }
        public bool EstimateOnly { get; }
        public int PadMeters { get; }
        public Tuple<double, double, double, double> NorthSouthEastWest { get; }
        public Tuple<double, double, double, double> NorthSouthEastWestPadded { get; }

        public string UrlExportTiles { get; }
        public string UrlIsolatedStorageTpkProvidersBase { get; }
        public string UrlIsolatedStorageTpkDownload { get; }
        public string UrlEstimateExportTilesSize { get; }
        /// <summary>
        /// A 32-bit hash of the formatted padded box, so different boxes can share a value.
        /// </summary>
        public int ID { get; }
    }
}
