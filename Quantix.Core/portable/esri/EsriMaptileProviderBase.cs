/*
 * Base for map providers that serve tiles from a service's single-tile endpoint and from
 * downloaded tile packages, holding a service token. RetrieveMaptile looks in the single-tile
 * store, then in the package providers kept in TpkMaptileProviders, and then downloads the tile
 * with a current token and stores it. EnsureCoverage checks whether a stored package covers a box;
 * if none does, it queues an EsriMaptileDownloadRequest on the downloader shared per credentials
 * and reports status through the manager. The package providers are persisted as JSON under the
 * local URL and reloaded when the run state turns on. InitializeUrls has to run before loading,
 * saving or queuing, because the local and export paths are null until it does.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;

using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.esri
{
    
    public abstract class EsriMaptileProviderBase : MaptileProviderBase
    {

        //
        //  Managed
        //

        protected const string TAG = "EsriMaptileProviderBase";
        /// <summary>
        /// Number of token requests GetNewToken makes before it gives up.
        /// </summary>
        protected const int RETRIES_MAX = 3;

        /// <summary>
        /// Static, so token generation is serialized across every provider instance that shares it.
        /// </summary>
        protected static object tokenLock = new Object();

        //
        //  Reference
        //
        protected DateTime expirationDate;
        /// <summary>
        /// Raw expiry text from the token response, in milliseconds since the Unix epoch.
        /// </summary>
        protected string expires;
        protected GlobalMercator globalMercator;
        protected string token;
        protected string urlEstimateExportTilesSize;
        protected string urlExportTiles;
        protected string urlIsolatedStorageTpkDownload;
        protected string urlIsolatedStorageTpkProvidersBase;
        protected string urlIsolatedStorageTpkProvidersJson;
        protected IEsriUserCredentials userCredentials;

        public abstract string EsriMapName { get; }
        public abstract string EsriMapUrlPrefix { get; }
        public abstract string EsriServerType { get; }
        public abstract ConcurrentDictionary<string, IEsriTpkMaptileProvider> TpkMaptileProviders { get; }

        /// <summary>
        /// Copies the credentials into UserName and Password for the token form. It starts with no
        /// token and an expiry of DateTime.MinValue, so the first TokenIsExpired call is true.
        /// Every derived URL stays null until ConditionallySetDependentUrls runs.
        /// </summary>
        protected EsriMaptileProviderBase(
                IEsriUserCredentials userCredentials,
                IsolatedStorage.IIsolatedAppStorage isolatedAppStorage)
            : base(isolatedAppStorage)
        {
            this.userCredentials = userCredentials;
            this.UserName = userCredentials.UserName;
            this.Password = userCredentials.Password;

            token = null;
            expires = null;
            expirationDate = DateTime.MinValue;

            // Set to the package prefix so the non-empty check in EnsureCoverage can pass before
            // InitializeUrls replaces it with the full export URL.
            DownloadBoundingBoxBaseUrl = EsriMaptileProviderKeys.URL_PREFIX_TILED_BASEMAPS_PACKAGE_DOWNLOAD;
            urlEstimateExportTilesSize = null;
            urlIsolatedStorageTpkDownload = null;
            urlIsolatedStorageTpkProvidersJson = null;
            urlIsolatedStorageTpkProvidersBase = null;
            urlExportTiles = null;
            MaxZoom = 19;
            tokenLock = new Object();
            globalMercator = new GlobalMercator(256);
        }

        /// <summary>
        /// Sends the manager one status per outcome: ESRI_COVERED when a stored package covers the
        /// box, NO_INTERNET_CONNECTION when offline or when this provider isn't running, and
        /// DOWNLOADING when the request is queued. An empty download base URL, or a queue that
        /// refuses the request, returns without any report.
        /// </summary>
        public override void EnsureCoverage(
            IMaptileProviderManager maptileProviderManager,
            Tuple<double, double, double, double> northSouthEastWest, // WGS84
            bool isInternetConnectionAvailable,
            bool estimateOnly = false,
            int padMeters = 0)
        {
            // Serializes concurrent EnsureCoverage calls on this provider.
            lock (this)
            {
                // The downloader is fetched per credentials. It is paused when offline, and set
                // running and unpaused just before a request is queued.
                EsriMaptileCacheDownloader cacheDownloader = EsriMaptileCacheDownloader.GetInstance(userCredentials);
                if (CheckExistingCoverage(northSouthEastWest, padMeters))
                {
                    maptileProviderManager.InvokeEnsureCoverageUpdate(this,
                                                                       northSouthEastWest,
                                                                       EnsureCoverageStatus.ESRI_COVERED);
                    return;
                }
                if (!isInternetConnectionAvailable)
                {
                    // This pause stays set until a later call reaches the queuing step and clears
                    // it.
                    cacheDownloader.Pause = true;
                    maptileProviderManager.InvokeEnsureCoverageUpdate(this,
                                                               northSouthEastWest,
                                                               EnsureCoverageStatus.NO_INTERNET_CONNECTION);
                    return;
                }
                if (!string.IsNullOrEmpty(DownloadBoundingBoxBaseUrl))
                {
                    if (Run)
                    {
                        // Checks again with zero padding before building a request.
                        if (CheckExistingCoverage(northSouthEastWest, 0))
                        {
                            maptileProviderManager.InvokeEnsureCoverageUpdate(this,
                                                                       northSouthEastWest,
                                                                       EnsureCoverageStatus.ESRI_COVERED);
                            return;
                        }
                        // The request carries the URL fields as they stand now, so they are null
                        // unless InitializeUrls has run.
                        EsriMaptileDownloadRequest request = new EsriMaptileDownloadRequest(
                            isolatedAppStorage,
                            maptileProviderManager,
                            this,
                            northSouthEastWest,
                            estimateOnly,

                            urlExportTiles,
                            urlIsolatedStorageTpkProvidersBase,
                            urlIsolatedStorageTpkDownload,

                            urlEstimateExportTilesSize,

                            padMeters);

                        cacheDownloader.Run = true; cacheDownloader.Pause = false;
                        if (cacheDownloader.QueueRequest(request))
                        {
                            maptileProviderManager.InvokeEnsureCoverageUpdate(this,
                                                                               northSouthEastWest,
                                                                               EnsureCoverageStatus.DOWNLOADING);
                            return;
                        }
                    }
                    else
                    {
                        maptileProviderManager.InvokeEnsureCoverageUpdate(this,
                                                                   northSouthEastWest,
                                                                   EnsureCoverageStatus.NO_INTERNET_CONNECTION);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same flow as the overload above, but takes one padding value per side and
        /// runs a single coverage check at zero padding before the offline check.
        /// </summary>
        public override void EnsureCoverage(
            IMaptileProviderManager maptileProviderManager,
            Tuple<double, double, double, double> northSouthEastWest, // WGS84
            Tuple<double, double, double, double> padMeters,
            bool isInternetConnectionAvailable,
            bool estimateOnly = false)
        {
            lock (this)
            {
                EsriMaptileCacheDownloader cacheDownloader = EsriMaptileCacheDownloader.GetInstance(userCredentials);
                if (CheckExistingCoverage(northSouthEastWest, 0))
                {
                    maptileProviderManager.InvokeEnsureCoverageUpdate(this,
                                                                       northSouthEastWest,
                                                                       EnsureCoverageStatus.ESRI_COVERED);
                    return;
                }
                if (!isInternetConnectionAvailable)
                {
                    cacheDownloader.Pause = true;
                    maptileProviderManager.InvokeEnsureCoverageUpdate(this,
                                                               northSouthEastWest,
                                                               EnsureCoverageStatus.NO_INTERNET_CONNECTION);
                    return;
                }
                if (!string.IsNullOrEmpty(DownloadBoundingBoxBaseUrl))
                {
                    if (Run)
                    {
                        EsriMaptileDownloadRequest request = new EsriMaptileDownloadRequest(
                            isolatedAppStorage,
                            maptileProviderManager,
                            this,
                            northSouthEastWest,
                            estimateOnly,

                            urlExportTiles,
                            urlIsolatedStorageTpkProvidersBase,
                            urlIsolatedStorageTpkDownload,

                            urlEstimateExportTilesSize,

                            padMeters);

                        cacheDownloader.Run = true; cacheDownloader.Pause = false;
                        if (cacheDownloader.QueueRequest(request))
                        {
                            maptileProviderManager.InvokeEnsureCoverageUpdate(this,
                                                                               northSouthEastWest,
                                                                               EnsureCoverageStatus.DOWNLOADING);
                            return;
                        }
                    }
                    else
                    {
                        maptileProviderManager.InvokeEnsureCoverageUpdate(this,
                                                                   northSouthEastWest,
                                                                   EnsureCoverageStatus.NO_INTERNET_CONNECTION);
                    }
                }
            }
        }

        /// <summary>
        /// Looks for a tile in this order: the single-tile cache, then the stored packages, then
        /// the network. A tile fetched from the network is cached for later requests and returned.
        /// </summary>
        public override Stream RetrieveMaptile(
            string webUrl, // Contains generically named getParams
            bool isInternetConnectionAvailable)
        {
            // The single-tile store is keyed by the local URL the caller passed.
            Stream stream = base.ConditionallyReadSmallFileFromIsolatedStorage(webUrl);
            if (stream != null) return stream;

            // The stored packages come next. If either lookup finds the tile, the network is not
            // touched.
            stream = ConditionallyRetrieveMaptileFromLocalCache(webUrl); if (stream != null) return stream;
            if (!isInternetConnectionAvailable) return null;

            // Maps the local URL to the service tile URL. An empty result ends the lookup with
            // null.
            string urlDownloadTile = GetDownloadUrlFromLocalhostUrl(webUrl);
            if (!string.IsNullOrEmpty(urlDownloadTile))
            {
                // Get new token because the server may have restarted
                ConditionallyGetNewToken(true);
                // ConditionallyGetNewToken requests a token only when the cached one has expired.
                // If that request fails, token is null and no download is tried.
                if (!string.IsNullOrEmpty(token))
                {
                    // The token goes in as a query parameter: ".../tile/3/2/1" becomes
                    // ".../tile/3/2/1?token=T", while a URL already holding "?f=png" gets
                    // "&token=T" appended.
                    if (urlDownloadTile.Contains("?"))
                        urlDownloadTile = urlDownloadTile + "&token=" + token;
                    else urlDownloadTile = urlDownloadTile + "?token=" + token;
                    MemoryStream imageMemoryStream = base.DownloadSmallFileFromInternet(urlDownloadTile);
                    if(imageMemoryStream!=null)
                    {
                        // The tile is stored under the local URL, not the tokened one, so the
                        // first lookup above finds it next time.
                        base.SaveMemoryStreamToIsolatedStorage(webUrl, imageMemoryStream, false); // Cache the image for future use
                        return imageMemoryStream;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Adds a package provider under its Id and persists the whole set. An Id already present
        /// is ignored and nothing is saved. If a manager is given, it is told the provider's box is
        /// covered, even for a duplicate.
        /// </summary>
        public void EsriTpkMaptileProviderAdded(IMaptileProviderManager maptileProviderManager, IEsriTpkMaptileProvider providerInstance)
        {
            // Locking the dictionary object keeps this add consistent with the load, save and
            // coverage scans that lock the same object.
            lock (TpkMaptileProviders)
            {
                if (!TpkMaptileProviders.Keys.Contains(providerInstance.Id))
                {
                    TpkMaptileProviders.TryAdd(providerInstance.Id, providerInstance);
                    SaveTpkProviders();
                }
            }
            if (maptileProviderManager != null)
                maptileProviderManager.InvokeEnsureCoverageUpdate(this,
                                                                   providerInstance.NorthSouthEastWest,
                                                                   EnsureCoverageStatus.ESRI_COVERED);
        }

        /// <summary>
        /// Turning on reloads the persisted package providers. Turning off writes them back and
        /// stops the shared downloader for these credentials.
        /// </summary>
        protected override void OnRunStateChanged(bool runState)
        {
            if (runState == true)
            {
                LoadTpkProviders();
            }
            else
            {
                SaveTpkProviders();
                EsriMaptileCacheDownloader.GetInstance(userCredentials).Run = false;
            }
        }

        /// <summary>
        /// Asks each package provider in turn and stops at the first one that returns a non-empty
        /// stream; the order is the dictionary's enumeration order.
        /// </summary>
        protected override MemoryStream ConditionallyRetrieveMaptileFromLocalCache(string webUrlStrippedOfGetParams)
        {
            MemoryStream stream = null;

            if (TpkMaptileProviders != null)
            {
                lock (TpkMaptileProviders)
                    foreach (IEsriTpkMaptileProvider provider in TpkMaptileProviders.Values)
                    {
                        // The base class's cancellation token is passed so a provider lookup can
                        // be cancelled.
                        stream = provider.ConditionallyRetrieveMaptileFromLocalCache(webUrlStrippedOfGetParams, cancellationTokenSource.Token);
                        if (stream != null && stream.Length > 0) break;
                    }
            }
            return stream;
        }

        /// <summary>
        /// Returns the current token and fetches a new one only when the old one has expired. When
        /// it has expired and there is no internet, the token is cleared and null is returned.
        /// </summary>
        protected string ConditionallyGetNewToken(bool hasInternetAccess)
        {
            if (TokenIsExpired())
            {
                token = null;
                if (hasInternetAccess) // Serialize access to the agol server
                {
                    // Only the request runs under the lock, so two callers that both see an
                    // expired token each generate one in turn.
                    lock (tokenLock) { GetNewToken(); }
                }
            }
            return token;
        }

        /// <summary>
        /// Also true before any token has been fetched, since expirationDate starts at
        /// DateTime.MinValue, and after a failed fetch, which leaves it at the time of the attempt.
        /// </summary>
        protected bool TokenIsExpired()
        {
            return (DateTime.UtcNow >= expirationDate) ? true : false;
        }

        /// <summary>
        /// Posts the credentials as a form to the token endpoint, up to RETRIES_MAX times, until a
        /// response carries an expiry. Returns true only when both token and expiry are set and the
        /// expiry lies in the future.
        /// </summary>
        protected bool GetNewToken()
        {
            token = null;
            expires = null;
            // Setting the expiry to now means a failed attempt leaves TokenIsExpired true.
            expirationDate = DateTime.UtcNow;
            for (int i = 0; i < RETRIES_MAX; ++i)
            {
                // StartNew with an async lambda yields a task of a task. The first Result waits
                // for the lambda to hand back its inner task, and the second waits for the
                // response text, so the calling thread blocks for the whole request.
                string result = Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        var formParams = new FormUrlEncodedContent(new[] {
                            new KeyValuePair<string,string>(
                                EsriMaptileProviderKeys.KEY_F,
                                EsriMaptileProviderKeys.VALUE_JSON),
                            new KeyValuePair<string,string>(
                                EsriMaptileProviderKeys.KEY_USERNAME,
                                UserName),
                            new KeyValuePair<string,string>(
                                EsriMaptileProviderKeys.KEY_PASSWORD,
                                Password),
                            new KeyValuePair<string,string>(
                                EsriMaptileProviderKeys.KEY_REFERER,
                                EsriMaptileProviderKeys.VALUE_REFERER)
                        });
                        var httpClient = new HttpClient();
                        using (var request = new HttpRequestMessage())
                        {
                            request.Method = HttpMethod.Post;
                            request.RequestUri = new Uri(EsriMaptileProviderKeys.URL_GENERATE_TOKEN);
                            request.Content = formParams;
                            HttpResponseMessage response = await httpClient.SendAsync(request);
                            response.EnsureSuccessStatusCode();
                            return await response.Content.ReadAsStringAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed request or a non-success status is logged and becomes null,
                        // which moves the loop to the next attempt.
                        Logger.Instance.LogException(ex);
                    }
                    return null;
                }).Result.Result;
                if (!string.IsNullOrEmpty(result))
                {
                    // Response text that isn't valid JSON throws here, outside the try block, and
                    // out of this method.
                    JObject tokenCredentials = JObject.Parse(result);
                    // A missing key gives null rather than throwing.
                    token = tokenCredentials[EsriMaptileProviderKeys.KEY_TOKEN]?.ToString();
                    expires = tokenCredentials[EsriMaptileProviderKeys.KEY_EXPIRES_EPOCH]?.ToString();
                    // A token that comes without an expiry doesn't end the loop, so another
                    // request is made.
                    if (!string.IsNullOrEmpty(expires))
                    {
                        expirationDate = DateTime.SpecifyKind(new DateTime(1970, 1, 1), DateTimeKind.Utc);
                        // The expiry counts milliseconds after the Unix epoch in UTC; 7,200,000
                        // gives two hours after the epoch. A non-numeric value throws here.
                        expirationDate = expirationDate.AddMilliseconds(Int64.Parse(expires));

                        break; // Success
                    }
                }
            }
            return !string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(expires) && expirationDate > System.DateTime.UtcNow ? true : false;
        }

        /// <summary>
        /// Joins the service prefix, map URL prefix, map name, a slash, the server type and the
        /// tile suffix. A server type of "MapServer" makes the URL end in "/MapServer/tile/".
        /// </summary>
        protected string GetSingleTileDownloadBaseUrl()
        {
            return EsriMaptileProviderKeys.URL_PREFIX_DOWNLOAD_SINGLE_TILE
                            + EsriMapUrlPrefix + EsriMapName
                            + "/" + EsriServerType
                            + EsriMaptileProviderKeys.URL_SUFFIX_DOWNLOAD_SINGLE_TILE;
        }

        /// <summary>
        /// Same pattern as the single-tile base, ending in "/exportTiles" instead.
        /// </summary>
        protected string GetExportTilesBaseUrl()
        {
            return EsriMaptileProviderKeys.URL_PREFIX_TILED_BASEMAPS_PACKAGE_DOWNLOAD
                            + EsriMapUrlPrefix + EsriMapName
                            + "/" + EsriServerType
                            + EsriMaptileProviderKeys.URL_SUFFIX_EXPORT_TILES;
        }

        protected string GetOverlayManagerBaseUrl()
        {
            return EsriMaptileProviderKeys.URL_OVERLAY_MANAGER_PREFIX
                            + EsriMapName.ToLower().Replace(" ", "_)") + "/";
        }

        /// <summary>
        /// Fills the estimate, export and local package URLs together. Checking only the estimate
        /// URL is enough because all five are set at once. The local paths start from LocalhostUrl,
        /// so that must already be set.
        /// </summary>
        protected void ConditionallySetDependentUrls()
        {
            if (string.IsNullOrEmpty(urlEstimateExportTilesSize))
            {
                urlEstimateExportTilesSize = EsriMaptileProviderKeys.URL_PREFIX_TILED_BASEMAPS_PACKAGE_DOWNLOAD
                                + EsriMapUrlPrefix + EsriMapName
                                + "/" + EsriServerType
                                + EsriMaptileProviderKeys.URL_SUFFIX_ESTIMATE_EXPORT_TILES_SIZE;
                urlExportTiles = EsriMaptileProviderKeys.URL_PREFIX_TILED_BASEMAPS_PACKAGE_DOWNLOAD
                                + EsriMapUrlPrefix + EsriMapName
                                + "/" + EsriServerType
                                + EsriMaptileProviderKeys.URL_SUFFIX_EXPORT_TILES;
                // If LocalhostUrl is "L/", downloads go under "L/downloads/", packages under
                // "L/tpk/", and the provider list is stored as "L/tpkProviders.json".
                urlIsolatedStorageTpkDownload = LocalhostUrl + EsriMaptileProviderKeys.URL_SUFFIX_DOWNLOADS + "/";
                urlIsolatedStorageTpkProvidersBase = LocalhostUrl + EsriMaptileProviderKeys.URL_SUFFIX_TPK + "/";
                urlIsolatedStorageTpkProvidersJson = LocalhostUrl
                                                            + EsriMaptileProviderKeys.URL_SUFFIX_TPK_MAPTILE_PROVIDER_JSON_FILE;
            }
        }

        /// <summary>
        /// Order matters here: LocalhostUrl must be set before ConditionallySetDependentUrls, which
        /// builds the local paths from it.
        /// </summary>
        protected void InitializeUrls()
        {
            DownloadSingleTileBaseUrl = GetSingleTileDownloadBaseUrl();

            DownloadBoundingBoxBaseUrl = GetExportTilesBaseUrl();

            LocalhostUrl = GetOverlayManagerBaseUrl();

            ConditionallySetDependentUrls();
        }

        /// <summary>
        /// True when any stored package provider reports coverage for the box with the given
        /// per-side padding. False when the dictionary is null or empty.
        /// </summary>
        public override bool CheckExistingCoverage(Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padding)
        {
            if (TpkMaptileProviders != null)
            {
                lock (TpkMaptileProviders)
                    return TpkMaptileProviders.Values.Any(
                        (tpkMaptileProvider)
                            => (tpkMaptileProvider.EnsuresCoverageForBoundingBox(northSouthEastWest, padding))
                        );
            }
            return false;
        }

        /// <summary>
        /// True when any stored package provider reports coverage for the box; false when there are
        /// none.
        /// </summary>
        public override bool CheckExistingCoverage(Tuple<double, double, double, double> northSouthEastWest, int padMeters = 0)
        {
            if (TpkMaptileProviders != null)
            {
                lock (TpkMaptileProviders)
                    return TpkMaptileProviders.Values.Any(
                        (tpkMaptileProvider)
                            => (tpkMaptileProvider.EnsuresCoverageForBoundingBox(northSouthEastWest, 0))
                        );
            }
            return false;
        }

        /// <summary>
        /// The path ends in the tuple's hash code, so equal boxes map to the same path.
        /// </summary>
        protected string GetIsolatedStorageUrlForTpkMaptileProvider(Tuple<double, double, double, double> northSouthEastWest)
        {
            return LocalhostUrl + EsriMaptileProviderKeys.URL_SUFFIX_TPK + "/"
                                    + northSouthEastWest.GetHashCode();
        }


        /// <summary>
        /// Reads the persisted JSON object and builds a package provider from each element under
        /// the providers key, keeping any provider whose Id is already loaded. A missing or empty
        /// file leaves the set unchanged. A parse error is logged, and providers added before it
        /// stay.
        /// </summary>
        protected void LoadTpkProviders()
        {
            lock (TpkMaptileProviders)
            {
                try
                {
                    Stream stream = base.ConditionallyReadSmallFileFromIsolatedStorage(urlIsolatedStorageTpkProvidersJson);
                    if (stream != null && stream.Length > 0)
                    {
                        // Rewinds in case the returned stream is positioned at its end.
                        stream.Seek(0, SeekOrigin.Begin);
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            JObject tpkProvidersJson = JObject.Parse(sr.ReadToEnd());

                            foreach (var jTpkProvider in
                                    tpkProvidersJson[EsriMaptileProviderKeys.KEY_TPK_MAPTILE_PROVIDERS])
                            {
                                // Each element is a JSON string written by SaveTpkProviders;
                                // ToString on a string token yields that raw text, which the
                                // provider's constructor takes.
                                EsriTpkMaptileProvider tpkProvider
                                    = new EsriTpkMaptileProvider(isolatedAppStorage,
                                        jTpkProvider.ToString());
                                if (!TpkMaptileProviders.ContainsKey(tpkProvider.Id))
                                {
                                    TpkMaptileProviders.TryAdd(tpkProvider.Id, tpkProvider);
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.Instance.LogException(exception);
                }

            }
        }

        /// <summary>
        /// Stores each provider's JSON as a string element of an array under the providers key, as
        /// in {"tpk_maptile_providers": ["{...}","{...}"]}, and replaces the stored file.
        /// </summary>
        protected void SaveTpkProviders()
        {
            lock (TpkMaptileProviders)
            {
                try
                {
                    JArray tpkProviderJsonArray = new JArray();
                    foreach (IEsriTpkMaptileProvider provider in TpkMaptileProviders.Values)
                    {
                        tpkProviderJsonArray.Add(provider.GetJsonString());
                    }

                    string tpkProvidersJsonString = "{\""
                                                    + EsriMaptileProviderKeys.KEY_TPK_MAPTILE_PROVIDERS
                                                    + "\": " + (tpkProviderJsonArray).ToString(Newtonsoft.Json.Formatting.None) + "}";
                    if (!string.IsNullOrEmpty(tpkProvidersJsonString))
                    {
                        using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(tpkProvidersJsonString)))
                        {
                            // Splits the path at its last slash: "L/tpkProviders.json" gives the
                            // file "tpkProviders.json" and the directory "L/", which is created
                            // before the file.
                            string filename = urlIsolatedStorageTpkProvidersJson.Substring(urlIsolatedStorageTpkProvidersJson.LastIndexOf('/') + 1);
                            string directory = urlIsolatedStorageTpkProvidersJson.Replace(filename, string.Empty);
                            isolatedAppStorage.CreateDirectory(directory);
                            using (Stream dst = isolatedAppStorage.CreateFile(urlIsolatedStorageTpkProvidersJson))
                            {
                                // A null destination skips the write without raising an error.
                                if (dst != null)
                                {
                                    stream.Seek(0, SeekOrigin.Begin);
                                    stream.CopyTo(dst);
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.Instance.LogException(exception);
                }
            }
        }

    }
}
