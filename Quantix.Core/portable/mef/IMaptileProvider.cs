using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.mef
{
    /// <summary>
    /// Status values passed to ensureCoverageUpdate; the Failure values end a coverage request.
    /// The order counts: NotChecked is the default; up to Downloaded a box reports the least
    /// advanced value of its parts, so it is Ready once all of them are; above Downloaded are the
    /// failures. The upper-case names are the Esri providers' spellings of the same values.
    /// </summary>
    public enum EnsureCoverageStatus
    {
        NotChecked, Empty, Checking, Started = Checking, Estimated, Downloading, DOWNLOADING = Downloading, Ready, ESRI_COVERED = Ready, Downloaded,
        FailureNoInternetConnection, NO_INTERNET_CONNECTION = FailureNoInternetConnection, FailureServerFault, FailureBoundingBoxTooLarge
    }

    public delegate void OnNewMaptileProviderAdded(IMaptileProvider provider);
    /// <summary>
    /// The estimate is given only with some statuses and may be null.
    /// </summary>
    public delegate void OnEnsureCoverageUpdate(IMaptileProvider provider, Tuple<double, double, double, double> northSouthEastWest, EnsureCoverageStatus status, IDownloadTilesEstimate downloadTilesEstimate = null);

    /// <summary>
    /// Registered as one shared instance; it picks a provider by localhost url prefix or by name.
    /// </summary>
    public interface IMaptileProviderManager
    {
        bool Run { get; set; }
        event OnNewMaptileProviderAdded newMaptileProviderAdded;
        event OnEnsureCoverageUpdate ensureCoverageUpdate;

        IEnumerable<IMaptileProvider> GetMaptileProvidersForBaseMapLayers();
        string GetMaptileProvidersForBaseMapLayersJson();
        //will only actually add if doesn't already exist
        void ConditionallyAddNewProvider(IMaptileProvider provider);
        IMaptileProvider GetMaptileProvider(string providerName);

        Stream RetrieveMaptile(string webUrlStrippedOfGetParams, bool isInternetConnectionAvailable);
        void EnsureCoverage(Tuple<double, double, double, double> northSouthEastWest, bool isInternetConnectionAvailable, bool estimateOnly = false, string maptileProvider = null, int padMeters = 0);
        void EnsureCoverage(Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padMeters, bool isInternetConnectionAvailable, bool estimateOnly = false, string maptileProvider = null);
        void InvokeEnsureCoverageUpdate(IMaptileProvider provider, Tuple<double, double, double, double> northSouthEastWest, EnsureCoverageStatus status, IDownloadTilesEstimate downloadTilesEstimate = null);
        /// <summary>
        /// Ids come from a hash of the box values, so equal ids do not prove equal boxes.
        /// </summary>
        string GetIdForBoundingBox(Tuple<double, double, double, double> northSouthEastWest);
        /// <summary>
        /// The returned flags follow the order of GetMaptileProvidersForBaseMapLayers, and result
        /// gains one key per provider.
        /// </summary>
        bool[] CheckCachedCoverageOnly(JObject result, Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padding);
    }

    //At the moment, the ONLY thing these providers need to do is:
    //given a localhost URl and params which indicate a map tile, need to:
    //check cache first (both in core cache and on device...)
    //if not in cache and on device, use the url and params to determine server url and try to download
    //if wasn't downloaded, return null to client
    //if it was downloaded, save them to device
    public interface IMaptileProvider
    {
        string LocalhostUrl { get; set; }

        string DownloadSingleTileBaseUrl { get; set; }

        string DownloadBoundingBoxBaseUrl { get; set; }

        string ProviderName { get; set; }

        string Extension { get; set; }

        int MaxZoom { get; set; }

        string Attribution { get; set; }

        int TileSize { get; set; }

        string Wkid { get; set; }

        string UserName { get; set; }

        string Password { get; set; }

        bool Run { get; set; }

        string GetJsonString();

        void SetFromJsonString(string json);

        /// <summary>
        /// Returns null when the tile is not stored and cannot be downloaded; the caller must
        /// dispose a non-null stream.
        /// </summary>
        Stream RetrieveMaptile(string webUrl, bool isInternetConnectionAvailable);

        void EnsureCoverage(IMaptileProviderManager maptileProviderManager, Tuple<double, double, double, double> northSouthEastWest, bool isInternetConnectionAvailable, bool estimateOnly = false, int padMeters = 0);

        void EnsureCoverage(IMaptileProviderManager maptileProviderManager, Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padMeters, bool isInternetConnectionAvailable, bool estimateOnly = false);

        bool CheckExistingCoverage(Tuple<double, double, double, double> northSouthEastWest, int padMeters = 0);

        bool CheckExistingCoverage(Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padMeters);

        /// <summary>
        /// Used to make another provider of the same type with default settings.
        /// </summary>
        IMaptileProvider GetNewInstance();
    }
}
