/*
 * Base for host devices that runs a background loop probing an HTTP address to track internet
 * reachability, and passes host input and window events on to subscribers. The constructor starts
 * the probe on a long-running task tied to a cancellation source. Dispose and OnAppClosing cancel
 * that source, which also wakes the loop's timed waits so it exits promptly. The reachability flag
 * is written only by the probe, and OnInternetConnectionChanged is raised only when the flag
 * changes. The remaining methods raise their matching events, and ToJson serializes the
 * data-contract members.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace com.ixberel.portable.application.framework
{
    /// <summary>
    /// Because the class is a data contract, JsonConvert in ToJson writes only the members marked
    /// DataMember, under their given names.
    /// </summary>
    [DataContract]
    public abstract class HostDeviceBase : IHostDevice, IDisposable
    {
        protected const int INTERNET_MONITOR_INTERVAL_MS = 3000;
        protected const int INTERNET_MONITOR_TIMEOUT_MS = 8000;

        protected CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Volatile because the probe task writes it while HasInternetConnection is read from other
        /// threads; it starts false, so a first successful probe raises a change to true.
        /// </summary>
        protected volatile bool hasInternetConnection = false;

        /// <summary>
        /// Initialised with an empty handler so the event has a subscriber from the start.
        /// </summary>
        public event InternetConnectionChangedHandler OnInternetConnectionChanged = (e) => { };

        protected HostDeviceBase(ILocale locale, IApplicationManager applicationManager)
        {
            Locale = locale;
            ApplicationManager = applicationManager;

            HostGpsParams = new HostGpsParms(false, 0, 0, 0);
            hasInternetConnection = false;

            cancellationTokenSource = new CancellationTokenSource();

            // Passing the token means the loop never runs if cancellation comes before the task
            // starts; LongRunning suits a loop that blocks on waits and results for its whole
            // life.
            Task.Factory.StartNew(() =>
            {
                HttpClient client = null;

                while (!cancellationTokenSource.IsCancellationRequested)
                {
                    try
                    {
                        // A fresh client with no proxy is built each round, and its timeout caps a
                        // single probe at eight seconds.
                        client =new HttpClient(new HttpClientHandler
                            {
                                Proxy = null,
                                UseProxy = false
                            })
                            {
                                Timeout = TimeSpan.FromMilliseconds(INTERNET_MONITOR_TIMEOUT_MS)
                            };

                        // Blocking on Result wraps failures in an AggregateException, whose
                        // InnerException holds the real HTTP or timeout error. The setting
                        // QUANTIX_INTERNET_PROBE_URL points the probe at another address.
                        var readStream = client.GetStreamAsync(Environment.GetEnvironmentVariable("QUANTIX_INTERNET_PROBE_URL") ?? "https://www.google.com").Result;

                        // Any readable response stream counts as connected; failed requests never
                        // reach this line because Result throws.
                        var newInternet = readStream != null && readStream.CanRead;


                        client.Dispose();

                        // Only a change of state raises the event, so steady connectivity triggers
                        // no notifications.
                        if (hasInternetConnection != newInternet)
                        {
                            hasInternetConnection = newInternet;
                            OnInternetConnectionChanged?.Invoke(newInternet);
                        }

                        // Sleeps three seconds between probes, returning early once cancellation
                        // is signalled.
                        cancellationTokenSource.Token.WaitHandle.WaitOne(INTERNET_MONITOR_INTERVAL_MS);
                    }
                    catch (Exception e)
                    {
                        // Only exceptions with an inner error, such as a failed request or a
                        // timeout, mark the connection as lost; any other exception just leads to
                        // the one-second retry below.
                        if (e.InnerException != null)
                        {
                            var newInternet = false;
                            Logger.Instance.LogMessage("Checking Internet connection: " + e.InnerException.Message);

                            if (hasInternetConnection != newInternet)
                            {
                                hasInternetConnection = newInternet;
                                OnInternetConnectionChanged?.Invoke(newInternet);
                            }
                        }

                        // After cancellation there is no wait, and the loop condition ends the
                        // task on its next check.
                        if (!cancellationTokenSource.IsCancellationRequested)
                        {
                            client?.Dispose();

                            cancellationTokenSource.Token.WaitHandle.WaitOne(1000);
                        }
                    }
                }
                
                Logger.Instance.LogMessage("Internet Connection Monitor shutting down...");

            }, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void Dispose()
        {
            cancellationTokenSource?.Cancel();
        }

        public event ScreenTouch screenTouchPositionHasChanged;
        public event MainWindowResize mainWindowResize;
        public event MainWindowPositionChange mainWindowPositionChange;
        public event NativeJoystickPositionChange nativeJoystickPositionChange;
        public event EngineeringDiagnosticHandler EngineeringDiagnosisHasChanged;

        [DataMember(Name = "has_internet_connection")]
        public virtual bool HasInternetConnection => hasInternetConnection;

        [DataMember(Name = "host_gps_parms")]
        public virtual IHostGpsParms HostGpsParams { get; set; }

        public IApplicationManager ApplicationManager { get; }

        public virtual ILocale Locale { get; }
        public abstract int ScreenWidth { get; }
        public abstract int ScreenHeight { get; }
        public virtual IHostGyroParms HostGyroParams { get; set; }

        public abstract void Refresh();

        public void ScreenTouch(double xPositionTouch, double yPositionTouch, double screenWidth, double screenHeight)
        {
            screenTouchPositionHasChanged?.Invoke(xPositionTouch, yPositionTouch, screenWidth, screenHeight);
        }

        public void MainWindowResize(int width, int height)
        {
            mainWindowResize?.Invoke(width, height);
        }

        public virtual void MainWindowPositionChange(int left, int top)
        {
            mainWindowPositionChange?.Invoke(left, top);
        }

        public void NativeJoystickPositionChange(int x, int y, int limitx, int limity)
        {
            nativeJoystickPositionChange?.Invoke(x, y, limitx, limity);
        }

        public virtual void OnAppClosing()
        {
            cancellationTokenSource.Cancel();
        }

        public abstract void InvokeApplicationCloseWindow();

        /// <summary>
        /// The host keeps no user groups, so the current user belongs to none.
        /// </summary>
        public virtual bool CurrentUserBelongsToGroup(string groupName)
        {
            return false;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public void SendEngineeringDiagnostic(string json)
        {
            EngineeringDiagnosisHasChanged?.Invoke(json);
        }
    }
}
