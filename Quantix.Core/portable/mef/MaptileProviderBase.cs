/*
 * Serves map tiles for one provider by looking in isolated storage, then in a subclass cache, then
 * downloading over HTTP and saving a copy back to storage. RetrieveMaptile drives that path.
 * Subclasses supply the cache lookup, the coverage checks and the run-state hook, and may change
 * how a localhost URL maps to a download URL. Downloads read in 8 KB chunks with short pauses, and
 * they stop when Run cancels the shared cancellation token source. Settings round-trip as JSON
 * through GetJsonString and SetFromJsonString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using com.ixberel.portable;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace com.ixberel.portable.mef
{
    /// <summary>
    /// Inherits the JSON key names and GetIdForBoundingBox from MaptileProviderKeys.
    /// </summary>
    public abstract class MaptileProviderBase : MaptileProviderKeys, IMaptileProvider
    {
        /// <summary>
        /// Bytes read per chunk by both download loops; each loop keeps reading until a read
        /// returns 0.
        /// </summary>
        protected const int READ_BUFFER_SIZE = 8192;
        /// <summary>
        /// Pause after each non-empty chunk. A 1 MB download is 128 chunks, so it spends at least
        /// 640 ms in pauses, cut short if the token is cancelled.
        /// </summary>
        protected const int DELAY_BETWEEN_READ_BUFFER_BLOCKS_MS = 5;
        protected const int EOF = -1; //end of file
        /// <summary>
        /// Requires http or https, a host with at least one dot, and an optional path; IsValidUrl
        /// applies it as an unanchored match.
        /// </summary>
        protected const string REGEX_VALID_URL = @"http(s)?://([\w-]+\.)+[\w-]+(/[\w- ./?%&=]*)?";

        /// <summary>
        /// Setting Run false cancels the current token source; setting Run true again replaces a
        /// cancelled one, so later downloads can proceed.
        /// </summary>
        protected CancellationTokenSource cancellationTokenSource;
        protected IIsolatedAppStorage isolatedAppStorage;
        /// <summary>
        /// Used only by the large-file download, so that download does not share a buffer with
        /// small downloads, which read into readBuffer.
        /// </summary>
        protected byte[] largeFileReadBuffer;
        protected byte[] readBuffer;
        /// <summary>
        /// Backing field for Run; it starts false, so the provider stays stopped until Run is set
        /// true.
        /// </summary>
        protected bool run;

        /// <summary>
        /// Sets neutral defaults that subclasses overwrite in their own initialization; tiles
        /// default to 256 pixels and Wkid to WKID_84_MERCATOR_SPHERE.
        /// </summary>
        protected MaptileProviderBase(IIsolatedAppStorage isolatedAppStorage)
        {
            this.isolatedAppStorage = isolatedAppStorage;
            LocalhostUrl = string.Empty;
            DownloadSingleTileBaseUrl = string.Empty;
            DownloadBoundingBoxBaseUrl = string.Empty;
            ProviderName = string.Empty;
            Extension = string.Empty;
            MaxZoom = 0;
            Attribution = string.Empty;
            TileSize = 256;
            Wkid = WKID_84_MERCATOR_SPHERE;
            UserName = null;
            Password = null;
            run = false;
            cancellationTokenSource = new CancellationTokenSource();
            readBuffer = new byte[READ_BUFFER_SIZE];
            largeFileReadBuffer = new byte[READ_BUFFER_SIZE];
        }

        public string LocalhostUrl { get; set; }

        public string DownloadSingleTileBaseUrl { get; set; }

        public string ProviderName { get; set; }

        public string Extension { get; set; }

        public int MaxZoom { get; set; }

        public string Attribution { get; set; }

        public int TileSize { get; set; }

        public string Wkid { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool Run
        {
            get
            {
                return run;
            }
            set
            {
                // The hook and the token work run only on a real change; setting the same value
                // again does nothing beyond the assignment.
                if (run != value)
                {
                    // The subclass hook runs before the token is cancelled or replaced.
                    OnRunStateChanged(value);
                    if (!value)
                    {
                        //run is being set to false
                        cancellationTokenSource.Cancel();
                    }
                    else if (cancellationTokenSource.IsCancellationRequested)
                    {
                        // A cancelled source can't be reset, so a fresh one is made; downloads
                        // started later take their token from this new source.
                        cancellationTokenSource = new CancellationTokenSource();
                    }
                }
                run = value;
            }
        }

        public string DownloadBoundingBoxBaseUrl { get; set; }

        public virtual string GetJsonString()
        {
            // Null download URLs are written as empty strings. MaxZoom and Attribution are written
            // here, but SetFromJsonString leaves them unchanged.
            JObject json = new JObject
            {
                [BASE_URL_KEY] = LocalhostUrl,
                [DOWNLOAD_SINGLE_TILE_URL_KEY] = DownloadSingleTileBaseUrl ?? "",
                [DOWNLOAD_BOUNDING_BOX_TILE_URL_KEY] = DownloadBoundingBoxBaseUrl ?? "",
                [PROVIDER_NAME_KEY] = ProviderName,
                [EXTENSION_KEY] = Extension,
                [TILE_SIZE_KEY] = TileSize,
                [WKID_KEY] = Wkid,
                [MAX_ZOOM_KEY] = MaxZoom,
                [ATTRIBUTION_KEY] = Attribution
            };

            return json.ToString(Formatting.None);
        }

        public virtual void SetFromJsonString(string json)
        {
            try
            {
                // Parse runs first, so malformed JSON throws before any property changes and the
                // object keeps its old settings.
                JObject jsonObject = JObject.Parse(json);
                LocalhostUrl = jsonObject[BASE_URL_KEY].ToString();
                ProviderName = jsonObject[PROVIDER_NAME_KEY].ToString();
                Extension = jsonObject[EXTENSION_KEY].ToString();
                // The tile size is read as text and then converted, so both 256 and "256" are
                // accepted.
                TileSize = Convert.ToInt32(jsonObject[TILE_SIZE_KEY].ToString());
                Wkid = jsonObject[WKID_KEY].ToString();
                DownloadSingleTileBaseUrl = jsonObject[DOWNLOAD_SINGLE_TILE_URL_KEY].ToString();
                DownloadBoundingBoxBaseUrl = jsonObject[DOWNLOAD_BOUNDING_BOX_TILE_URL_KEY].ToString();
            }
            catch (JsonException)
            {
            }
        }

        /// <summary>
        /// Tries isolated storage, then the subclass cache, then a download. Returns null when
        /// offline, or when there is no download URL, or when the download fails.
        /// </summary>
        public virtual Stream RetrieveMaptile(string webUrl, bool isInternetConnectionAvailable)
        {
            //first check to see if we have a local file for this webURl
            Stream memoryStream = ConditionallyReadSmallFileFromIsolatedStorage(webUrl);
            if (null != memoryStream)
            {
                return memoryStream;
            }

            //see if the concrete class returns an exising tile
            memoryStream = ConditionallyRetrieveMaptileFromLocalCache(webUrl);
            if (null != memoryStream)
            {
                return memoryStream;
            }

            //otherwise, see if we have an internet connectinon
            if (!isInternetConnectionAvailable)
            {
                return null;
            }

            //we have internet, so check to see if this webUrl is downloadable
            string downloadUrl = GetDownloadUrlFromLocalhostUrl(webUrl);
            // Null here means the provider has no single-tile URL or the mapped URL failed
            // IsValidUrl, so nothing is fetched.
            if (!string.IsNullOrEmpty(downloadUrl))
            {
                MemoryStream downloadedStream = DownloadSmallFileFromInternet(downloadUrl);
                //if downloaded properly, SAVE SECONDARY COPY TO LOCAL ISOLATED STORAGE, AND RETURN orig
                //this step is so that in the future, we will have the maptile already saved
                if (null != downloadedStream)
                {
                    // The save works on its own copy in a background task, so the downloaded
                    // stream stays usable here.
                    SaveMemoryStreamToIsolatedStorage(webUrl, downloadedStream);
                    // Making the copy left the stream at its end; rewinding lets the caller read
                    // the tile from the first byte.
                    downloadedStream.Seek(0, SeekOrigin.Begin);
                    memoryStream = downloadedStream;
                }
            }

            return memoryStream;
        }

        protected abstract void OnRunStateChanged(bool runState);
        protected abstract MemoryStream ConditionallyRetrieveMaptileFromLocalCache(string webUrlStrippedOfGetParams);
        public abstract IMaptileProvider GetNewInstance();

        public abstract bool CheckExistingCoverage(Tuple<double, double, double, double> northSouthEastWest, int padMeters = 0);

        public abstract bool CheckExistingCoverage(Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padMeters);

        public abstract void EnsureCoverage(IMaptileProviderManager maptileProviderManager, Tuple<double, double, double, double> northSouthEastWest, bool isInternetConnectionAvailable, bool estimateOnly = false, int padMeters = 0);

        public abstract void EnsureCoverage(IMaptileProviderManager maptileProviderManager, Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padMeters, bool isInternetConnectionAvailable, bool estimateOnly = false);

        /// <summary>
        /// Returns the open file stream for a stored tile larger than 100 bytes, and the caller
        /// must dispose it. A stored file of 100 bytes or fewer, or one that fails to open, is
        /// deleted so the next request downloads it again, and null is returned.
        /// </summary>
        protected Stream ConditionallyReadSmallFileFromIsolatedStorage(string isolatedStorageUrl)
        {
            MemoryStream memoryStream = null;

            if (isolatedAppStorage.FileExists(isolatedStorageUrl))
            {
                bool needToRefetch = false;
                Stream fileStream = isolatedAppStorage.OpenFile(isolatedStorageUrl, EnumFileMode.Open);
                if ((null != fileStream) && (fileStream.Length > 100))
                {
                    return fileStream;
                }
                else
                {
                    needToRefetch = true;
                }

                if (needToRefetch)
                {
                    if (null != fileStream)
                    {
                        fileStream.Dispose();
                    }
                    isolatedAppStorage.DeleteFile(isolatedStorageUrl);
                }
            }

            return memoryStream;
        }

        //returns true if we fail to save locally
        protected bool SaveMemoryStreamToIsolatedStorage(string isolatedStorageUrl, MemoryStream originalStream, bool waitForCompletion = false)
        {
            //only make a copy if a) errors occuring writing the stream could corrupt
            //the original stream (throw exception) and/or b) the copy will be done
            //in a background thread and it's not safe to just let the copy operate on
            //the actual stream
            MemoryStream memoryStream = null;
            // When not waiting, the background task gets its own copy and disposes it when done,
            // so the caller may keep using or dispose the original. When waiting, the original is
            // written directly and left open.
            if (false == waitForCompletion)
            {
                memoryStream = new MemoryStream();
                originalStream.Seek(0, SeekOrigin.Begin);
                originalStream.CopyTo(memoryStream);//just need to make a copy to ensure safety when copy happens in task thread
            }
            else
            {
                memoryStream = originalStream;
            }

            //does this in a task thread (no harm in either case, and is actually better coding style IMO)

            Task<bool> operation = Task<bool>.Factory.StartNew(() =>
            {
                // Stays false if CreateFile returns null or any step throws; exceptions are
                // logged, not rethrown.
                bool savedStream = false;

                try
                {
                    //first parse directory and create it if needed
                    string filename = isolatedStorageUrl.Substring(isolatedStorageUrl.LastIndexOf('/') + 1);
                    // For "tiles/osm/5/10/12.png" the filename is "12.png" and the directory is
                    // "tiles/osm/5/10/".
                    string directory = isolatedStorageUrl.Replace(filename, string.Empty);

                    //create the whole tree underneath the target directory
                    isolatedAppStorage.CreateDirectory(directory);

                    using (Stream output = isolatedAppStorage.CreateFile(isolatedStorageUrl))
                    {
                        if (null != output)
                        {
                            memoryStream.Seek(0, SeekOrigin.Begin);
                            memoryStream.CopyTo(output);

                            savedStream = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.LogException(e);
                }

                if (false == waitForCompletion)
                {
                    //no longer needed
                    memoryStream.Dispose();
                    memoryStream = null;
                }

                return savedStream;
            });

            //wait for the above thread to complete, then return success which == operation.Result
            if (waitForCompletion)
            {
                // Only in waiting mode does the return value reflect the save: true on success,
                // false on failure.
                operation.Wait();
                return operation.Result;
            }

            // Without waiting, true is returned at once, before and regardless of what the
            // background save does.
            return true;
        }

        /// <summary>
        /// Runs DownloadSmallFileFromInternet on a pool thread and blocks until it ends. If Run is
        /// set false while waiting, or the token is already cancelled, Wait throws
        /// OperationCanceledException instead of returning.
        /// </summary>
        protected MemoryStream DownloadSmallFileFromInternetInBackground(string downloadUrl)
        {
            Task<MemoryStream> operation = Task<MemoryStream>.Factory.StartNew(() =>
            {
                return DownloadSmallFileFromInternet(downloadUrl);
            }, cancellationTokenSource.Token, TaskCreationOptions.None, TaskScheduler.Default);

            operation.Wait(cancellationTokenSource.Token);
            return operation.Result;
        }

        /// <summary>
        /// Returns null on any error or a status other than 200. If cancelled part way through, it
        /// returns null.
        /// </summary>
        protected MemoryStream DownloadSmallFileFromInternet(string downloadUrl)
        {
            MemoryStream memoryStream = null;

            try
            {
                // Error statuses such as 404 make EndGetResponse throw a WebException, which the
                // catch below logs, so null is returned.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(downloadUrl);
                request.Method = "GET";

                using (HttpWebResponse response = (HttpWebResponse)GetResponse(request))
                if ((null != response) && (response.StatusCode == HttpStatusCode.OK))
                {
                    Stream responseStream = response.GetResponseStream();

                    // Starts non-zero so the loop runs at least once. If the token is already
                    // cancelled, no read happens and this stays 8192, which the check below treats
                    // as cancelled.
                    int bytesRead = READ_BUFFER_SIZE;

                    memoryStream = new MemoryStream();

                    while ((!cancellationTokenSource.IsCancellationRequested) && (bytesRead != 0))
                    {
                        bytesRead = responseStream.Read(readBuffer, 0, READ_BUFFER_SIZE);
                        if (bytesRead > 0)
                        {
                            memoryStream.Write(readBuffer, 0, bytesRead);

                            //slow things down a bit
                            Sleep(DELAY_BETWEEN_READ_BUFFER_BLOCKS_MS);
                        }
                    }

                    // A last read of 0 means the whole body arrived. Any other value means the
                    // loop stopped on cancellation, so the partial data is dropped.
                    if (bytesRead != 0)
                    {
                        memoryStream.Dispose();
                        memoryStream = null;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.LogException(e);
            }

            return memoryStream;
        }

        /// <summary>
        /// Streams a download straight into a file in isolated storage, replacing any file already
        /// there, with optional request headers.
        /// </summary>
        protected Task<bool> DownloadLargeFileFromInternetToIsolatedStorage(string isolatedStorageUrl, string downloadUrl, IDictionary<string, string> headers = null)
        {
            // StartNew with an async lambda yields a Task<Task<bool>>. The outer task ends at the
            // first await, so the Wait below does not wait for the download, and the caller must
            // await the returned inner task for the result.
            Task<Task<bool>> operation = Task.Factory.StartNew(async () =>
            {
                try
                {
                    int position = isolatedStorageUrl.LastIndexOf("/", StringComparison.CurrentCulture) + 1;
                    // Keeps everything up to and including the last slash: "maps/area.mbtiles"
                    // gives "maps/", and a name with no slash gives an empty directory.
                    string directory = isolatedStorageUrl.Substring(0, position);

                    //create the whole tree underneath the target directory
                    isolatedAppStorage.CreateDirectory(directory);

                    if (isolatedAppStorage.FileExists(isolatedStorageUrl))
                    {
                        isolatedAppStorage.DeleteFile(isolatedStorageUrl);
                    }

                    //open the file to save into (to create, just call CreateFile..)
                    using (Stream outputStream = isolatedAppStorage.OpenFile(isolatedStorageUrl, EnumFileMode.Create))
                    {
                        if (null != outputStream)
                        {
                            // The headers are added to this client's defaults, so they go on the
                            // single GET below.
                            HttpClient httpClient = new HttpClient();
                            if (null != headers)
                            {
                                foreach (string key in headers.Keys)
                                {
                                    string temp = null;
                                    headers.TryGetValue(key, out temp);
                                    httpClient.DefaultRequestHeaders.Add(key, temp);
                                }
                            }

                            // GetStreamAsync throws for a non-success status; the catch logs it
                            // and the task yields false.
                            Stream responseStream = await httpClient.GetStreamAsync(downloadUrl);

                            if (null != responseStream)
                            {
                                int bytesRead = READ_BUFFER_SIZE;

                                while ((!cancellationTokenSource.IsCancellationRequested) && (bytesRead != 0))
                                {
                                    bytesRead = responseStream.Read(largeFileReadBuffer, 0, READ_BUFFER_SIZE);
                                    if (bytesRead > 0)
                                    {
                                        outputStream.Write(largeFileReadBuffer, 0, bytesRead);
                                        // Flushing each chunk writes what has arrived so far to
                                        // the file as the download proceeds.
                                        outputStream.Flush();

                                        //slow things down a bit
                                        Sleep(DELAY_BETWEEN_READ_BUFFER_BLOCKS_MS);
                                    }
                                }

                                outputStream.Flush();
                                // When stopped by cancellation, the partial file is removed.
                                if (bytesRead != 0)
                                {
                                    outputStream.Dispose();
                                    isolatedAppStorage.DeleteFile(isolatedStorageUrl);
                                    return false;
                                }
                                // True only when the body was read to its end. A null output or
                                // response stream, or any exception, gives false.
                                return true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.LogException(e);
                }
                return false;

            }, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            // If the token is already cancelled, the outer task never starts and Wait throws.
            operation.Wait();
            return operation.Result;
        }

        protected virtual string GetDownloadUrlFromLocalhostUrl(string localhostUrl)
        {
            //in the simple case, just replace the host portion of the URL with the DownloadUrlBaseUrl
            if (!string.IsNullOrEmpty(DownloadSingleTileBaseUrl))
            {
                string downloadUrl = localhostUrl.Replace(LocalhostUrl, DownloadSingleTileBaseUrl);

                if (!IsValidUrl(downloadUrl))
                {
                    return null;
                }

                return downloadUrl;
            }

            return null;
        }

        protected virtual bool IsValidUrl(string url)
        {
            // The length check rejects strings of 10 characters or fewer before the regex runs.
            return url != null && url.Length > 10 && (Regex.IsMatch(url, REGEX_VALID_URL));
        }

        /// <summary>
        /// True only when both UserName and Password are non-empty.
        /// </summary>
        protected bool UserCredentialsAreSet()
        {
            return !(string.IsNullOrEmpty(UserName) || string.IsNullOrEmpty(Password));
        }

        /// <summary>
        /// Turns the begin/end request pair into a blocking call: the callback signals the event,
        /// and the thread waits for it before EndGetResponse returns the response or throws.
        /// </summary>
        protected WebResponse GetResponse(WebRequest request)
        {
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            IAsyncResult asyncResult = request.BeginGetResponse(r => { autoResetEvent.Set(); }, null);
            autoResetEvent.WaitOne();
            return request.EndGetResponse(asyncResult);
        }

        /// <summary>
        /// Uses the same blocking pattern as GetResponse, here for getting the stream that a
        /// request body is written to.
        /// </summary>
        protected Stream GetRequestStream(WebRequest request)
        {
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            IAsyncResult asyncResult = request.BeginGetRequestStream(r => { autoResetEvent.Set(); }, null);
            autoResetEvent.WaitOne();
            return request.EndGetRequestStream(asyncResult);
        }

        protected void Sleep(int millis)
        {
            // Waiting on the token's handle instead of sleeping lets cancellation end the pause
            // early.
            cancellationTokenSource.Token.WaitHandle.WaitOne(millis);
        }
    }
}
