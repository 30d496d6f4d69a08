/*
 * Instances are shared per account through a static map, each with one queue and at most one
 * long-running worker. QueueRequest adds requests after refusing duplicates, and nothing is
 * processed until Run is set true; Pause holds the worker without dropping the queue. For each
 * request, Download runs two server jobs through RunJob, which submits with Post and polls until
 * the job ends, and every outcome is sent to the request's manager through Report. A request's key
 * is freed when its work ends, however it ends, so the same box can be asked for again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.esri
{
    /// <summary>
    /// One per account. Works through the queued package requests one at a time: gets a token,
    /// has the size of the export estimated and reports it, refuses packages of more than
    /// DOWNLOAD_MAX_COUNT_FOR_TPK tiles, and unless only the estimate was asked for, has the tiles of
    /// the padded box exported, waits for the job, downloads and unpacks the package and registers it
    /// with the provider that asked.
    /// </summary>
    internal class EsriMaptileCacheDownloader : EsriBase
    {
        private const int JOB_POLL_INTERVAL_MS = 1000;
        private const string CONFIG_PACKET_SIZE = "PacketSize";
        private const string ALL_LAYERS_FOLDER = "_alllayers/";

        /// <summary>
        /// Keyed by Credentials.GetKey, so callers with the same account share one queue and
        /// worker.
        /// </summary>
        private static readonly ConcurrentDictionary<int, EsriMaptileCacheDownloader> instances =
            new ConcurrentDictionary<int, EsriMaptileCacheDownloader>();

        /// <summary>
        /// Not cleared when the worker stops, so queued requests survive a Run false then true.
        /// </summary>
        private readonly BlockingCollection<EsriMaptileDownloadRequest> queue = new BlockingCollection<EsriMaptileDownloadRequest>();
        /// <summary>
        /// Providers and ids of the requests queued or in work, so a second request of the same
        /// provider for the same box is refused.
        /// </summary>
        private readonly ConcurrentDictionary<(EsriMaptileProviderBase, int), bool> requestIds = new ConcurrentDictionary<(EsriMaptileProviderBase, int), bool>();
        private readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Non-null exactly while a worker is meant to run; read and written only under
        /// lock(queue).
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Volatile so the worker sees a change made on another thread without taking a lock.
        /// </summary>
        private volatile bool pause;

        private EsriMaptileCacheDownloader(IEsriUserCredentials userCredentials) : base(userCredentials)
        {
            // Every request made with this client carries this Referer.
            httpClient.DefaultRequestHeaders.Referrer = new Uri(VALUE_REFERER);
        }

        public static EsriMaptileCacheDownloader GetInstance(IEsriUserCredentials userCredentials)
        {
            // Under a race GetOrAdd may build a second downloader, but only one is stored and
            // returned.
            return instances.GetOrAdd(Credentials.GetKey(userCredentials), key => new EsriMaptileCacheDownloader(userCredentials));
        }

        /// <summary>
        /// While paused (offline) the queue is kept and nothing is sent.
        /// </summary>
        public bool Pause
        {
            set { pause = value; }
        }

        /// <summary>
        /// True starts the worker; false stops it after the step in hand, keeping the queue.
        /// </summary>
        public bool Run
        {
            set
            {
                lock (queue)
                {
                    // Setting true while a worker already runs starts no second one.
                    if (value && cancellationTokenSource == null)
                    {
                        cancellationTokenSource = new CancellationTokenSource();
                        var cancellationToken = cancellationTokenSource.Token;
                        // LongRunning because the worker spends its life blocked in Take, waits
                        // and synchronous HTTP calls.
                        Task.Factory.StartNew(() => Work(cancellationToken), cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    }
                    else if (!value && cancellationTokenSource != null)
                    {
                        // Cancelling wakes Take and any wait; clearing the source lets a later Run
                        // true start a fresh worker with a new token.
                        cancellationTokenSource.Cancel();
                        cancellationTokenSource = null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when a request of the same provider for the same box is already queued or
        /// in work.
        /// </summary>
        public bool QueueRequest(EsriMaptileDownloadRequest request)
        {
            // The key pairs provider and id; a second request for the same pair is refused until
            // the first leaves work.
            if (!requestIds.TryAdd((request.EsriMaptileProvider, request.ID), true))
            {
                return false;
            }
            queue.Add(request);
            return true;
        }

        private void Work(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (pause)
                    {
                        // Returns early on cancellation, and the loop condition then ends the
                        // worker.
                        cancellationToken.WaitHandle.WaitOne(JOB_POLL_INTERVAL_MS);
                        continue;
                    }
                    // Blocks until a request arrives; cancellation throws
                    // OperationCanceledException, caught below, which ends the worker quietly.
                    var request = queue.Take(cancellationToken);
                    try
                    {
                        Download(request, cancellationToken);
                    }
                    catch (Exception e)
                    {
                        // While stopping, failures such as cancelled HTTP calls are neither logged
                        // nor reported.
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            Logger.Instance.LogException(e);
                            Report(request, EnsureCoverageStatus.FailureServerFault);
                        }
                    }
                    finally
                    {
                        // Runs after success, failure or cancellation alike, so the same request
                        // can be queued again.
                        requestIds.TryRemove((request.EsriMaptileProvider, request.ID), out _);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void Download(EsriMaptileDownloadRequest request, CancellationToken cancellationToken)
        {
            var token = ConditionallyGetNewToken(true);
            if (string.IsNullOrEmpty(token))
            {
                Report(request, EnsureCoverageStatus.FailureServerFault);
                return;
            }
            // Item4 becomes xmin, Item2 ymin, Item3 xmax and Item1 ymax, in WKID 4326; the same
            // parameters serve the estimate job and the export job.
            var box = request.NorthSouthEastWestPadded;
            var parameters = new Dictionary<string, string>
            {
                [KEY_F] = VALUE_JSON,
                [KEY_TOKEN] = token,
                [EsriMaptileProviderKeys.KEY_TILE_PACKAGE] = "true",
                [KEY_EXPORT_EXTENT] = new JObject
                {
                    [KEY_EXPORT_EXTENT_XMIN] = box.Item4,
                    [KEY_EXPORT_EXTENT_YMIN] = box.Item2,
                    [KEY_EXPORT_EXTENT_XMAX] = box.Item3,
                    [KEY_EXPORT_EXTENT_YMAX] = box.Item1,
                    ["spatialReference"] = new JObject { [EsriMaptileProviderKeys.KEY_WKID] = int.Parse(EsriMaptileProviderKeys.VALUE_WKID_4326) }
                }.ToString(Formatting.None),
                [EsriMaptileProviderKeys.KEY_EXPORT_BY] = EsriMaptileProviderKeys.VALUE_EXPORT_BY_LEVELID,
                [EsriMaptileProviderKeys.KEY_LEVELS] = EsriMaptileProviderKeys.VALUE_LEVELS
            };

            // The estimate job always runs first.
            var estimateJson = RunJob(request.UrlEstimateExportTilesSize, parameters, cancellationToken);
            if (estimateJson == null)
            {
                Report(request, EnsureCoverageStatus.FailureServerFault);
                return;
            }
            var estimate = new DownloadTilesEstimate(estimateJson);
            // A package over the limit is refused, and the estimate is still reported so the
            // caller sees the tile count.
            if (estimate.TotalTilesToDownload > EsriMaptileProviderKeys.DOWNLOAD_MAX_COUNT_FOR_TPK)
            {
                Report(request, EnsureCoverageStatus.FailureBoundingBoxTooLarge, estimate);
                return;
            }
            // Reported even when a download follows, so a full success gives two reports:
            // Estimated, then Ready.
            Report(request, EnsureCoverageStatus.Estimated, estimate);
            if (request.EstimateOnly)
            {
                return;
            }

            var exportJson = RunJob(request.UrlExportTiles, parameters, cancellationToken);
            // The export result's value field holds the package URL.
            var packageUrl = exportJson == null ? null : (string)JObject.Parse(exportJson)[EsriMaptileProviderKeys.KEY_VALUE];
            if (string.IsNullOrEmpty(packageUrl))
            {
                Report(request, EnsureCoverageStatus.FailureServerFault);
                return;
            }

            // The package is stored and unpacked under the id that its provider will have.
            var storage = request.IsolatedAppStorage;
            // The id comes from the padded box.
            var id = request.EsriMaptileProvider.GetIdForBoundingBox(box);
            var tpkPath = request.UrlIsolatedStorageTpkDownload + id + ".tpk";
            storage.CreateDirectory(request.UrlIsolatedStorageTpkDownload);
            // The token is appended as a query parameter, joined with & when the URL already has a
            // query; Result blocks the worker until the stream opens.
            using (var input = httpClient.GetStreamAsync(packageUrl + (packageUrl.Contains("?") ? "&" : "?") + KEY_TOKEN + "=" + token, cancellationToken).Result)
            using (var output = storage.CreateFile(tpkPath))
            {
                input.CopyTo(output);
            }
            // UnZip works through the whole download folder; only the result for this package is
            // used.
            var unZipResult = new UnZipIsolatedStorageEsriMaptileCacheFilesToIsolatedStorage(storage, request.UrlIsolatedStorageTpkDownload, request.UrlIsolatedStorageTpkProvidersBase)
                .UnZip().FirstOrDefault(result => result.SourcePath == tpkPath);
            // The package is deleted whether or not unpacking succeeded.
            storage.DeleteFile(tpkPath);
            if (unZipResult == null || !unZipResult.Result || string.IsNullOrEmpty(unZipResult.PathOfConfigFile))
            {
                Report(request, EnsureCoverageStatus.FailureServerFault);
                return;
            }

            XDocument config;
            using (var stream = storage.OpenFile(unZipResult.PathOfConfigFile, IsolatedStorage.EnumFileMode.Open))
            {
                config = XDocument.Load(stream);
            }
            // Falls back to 128 when the config has no PacketSize; content that is not an integer
            // throws, which Work reports as FailureServerFault.
            var packSize = config.Descendants(CONFIG_PACKET_SIZE).Select(element => (int?)element).FirstOrDefault() ?? 128;
            // Example: "a/b/conf.xml" gives "a/b/_alllayers/"; a path with no '/' gives just
            // "_alllayers/".
            var allLayersPath = unZipResult.PathOfConfigFile.Substring(0, unZipResult.PathOfConfigFile.LastIndexOf('/') + 1) + ALL_LAYERS_FOLDER;
            // The package covers the padded box; the manager is told of the box that was asked for.
            request.EsriMaptileProvider.EsriTpkMaptileProviderAdded(null,
                new EsriTpkMaptileProvider(storage, unZipResult.DestPath, allLayersPath, box, packSize));
            // Sent last, after the provider has been registered.
            Report(request, EnsureCoverageStatus.Ready);
        }

        /// <summary>
        /// Submits a job, polls it until it has succeeded and returns its result ({"value": ...});
        /// null when the server reports an error or the job ends otherwise.
        /// </summary>
        private string RunJob(string url, IDictionary<string, string> parameters, CancellationToken cancellationToken)
        {
            // The submission answer supplies the job id and its first status.
            var job = JObject.Parse(Post(url, parameters, cancellationToken));
            var jobParameters = new Dictionary<string, string> { [KEY_F] = VALUE_JSON, [KEY_TOKEN] = parameters[KEY_TOKEN] };
            var jobUrl = url + EsriMaptileProviderKeys.URL_SUFFIX_JOBS + job[EsriMaptileProviderKeys.KEY_JOBID];
            var status = (string)job[EsriMaptileProviderKeys.KEY_JOB_STATUS];
            while (status != EsriMaptileProviderKeys.VALUE_JOB_STATUS_SUCCEEDED)
            {
                // esriJobSubmitted, esriJobWaiting and esriJobExecuting go on; esriJobFailed,
                // esriJobCancelled and esriJobTimedOut end the job.
                if (job[EsriMaptileProviderKeys.KEY_ERROR] != null || status == null ||
                    status.EndsWith("Failed") || status.EndsWith("Cancelled") || status.EndsWith("TimedOut"))
                {
                    return null;
                }
                // The wait ends early on cancellation, and the throw then leaves the job
                // unfinished.
                cancellationToken.WaitHandle.WaitOne(JOB_POLL_INTERVAL_MS);
                cancellationToken.ThrowIfCancellationRequested();
                job = JObject.Parse(Post(jobUrl, jobParameters, cancellationToken));
                status = (string)job[EsriMaptileProviderKeys.KEY_JOB_STATUS];
            }
            // Only after success is the result fetched from the job's results path.
            var result = Post(jobUrl + "/" + EsriMaptileProviderKeys.KEY_JOB_STATUS_RESULTS + "/" + EsriMaptileProviderKeys.KEY_JOB_STATUS_OUT_SERVICE_URL,
                jobParameters, cancellationToken);
            // Returns the raw JSON string, which callers parse themselves.
            return JObject.Parse(result)[EsriMaptileProviderKeys.KEY_ERROR] == null ? result : null;
        }

        private string Post(string url, IDictionary<string, string> parameters, CancellationToken cancellationToken)
        {
            // A non-success status throws; the exception passes up through Download to Work.
            var response = httpClient.PostAsync(url, new FormUrlEncodedContent(parameters), cancellationToken).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }

        private static void Report(EsriMaptileDownloadRequest request, EnsureCoverageStatus status, IDownloadTilesEstimate estimate = null)
        {
            // The manager is told about the unpadded box the request asked for.
            request.MaptileProviderManager.InvokeEnsureCoverageUpdate(request.EsriMaptileProvider, request.NorthSouthEastWest, status, estimate);
        }
    }
}
