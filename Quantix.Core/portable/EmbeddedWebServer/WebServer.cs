/*
 * Starts and stops the embedded server by switching the plugin manager and the TCP socket task
 * manager together, and reports it as running only while both are. Setting Run hands the listening
 * port to the plugin manager and flips both managers. On start it then polls for up to about ten
 * seconds until both report running. Dispose simply sets Run to false.
 */
using System;
using System.Threading.Tasks;
using com.ixberel.portable.application.framework;

namespace com.ixberel.portable.EmbeddedWebServer
{
    /// <summary>
    /// </summary>
    public class WebServer : WebProcessorBase, IWebServer, IDisposable
    {
        /// <summary>
        /// </summary>
        /// <param name="plugInManager" > </param>
        /// <param name="tcpServerSocketTaskManager" > </param>
        /// <param name="applicationManager" > </param>
        public WebServer(IPluginManager plugInManager, ITcpServerSocketTaskManager tcpServerSocketTaskManager, IApplicationManager applicationManager)
        {
            PluginManager = plugInManager;
            this.tcpServerSocketTaskManager = tcpServerSocketTaskManager;
            ApplicationManager = applicationManager;
        }

        protected ITcpServerSocketTaskManager tcpServerSocketTaskManager;

        public void Dispose()
        {
            Run = false;
        }

        /// <summary>
        /// </summary>
        public ushort TcpListeningPort
        {
            get
            {
                return tcpServerSocketTaskManager.ListeningPort;
            }
            set
            {
                tcpServerSocketTaskManager.ListeningPort = value;
            }
        }

        /// <summary>
        /// </summary>
        public bool Run
        {
            get
            {
                return AllTasksAreRunning();
            }
            set
            {
                Logger.Instance.LogMessage("Embedded Web Server: " + (value ? "starting" : "stopping"));
                // The port is passed on before the plugins are switched, so it is already set when
                // PluginManager.Run changes.
                PluginManager.WebServerPort = TcpListeningPort;
                PluginManager.Run = value;
                tcpServerSocketTaskManager.Run = value;
                if (value)
                {
                    // Only starting waits; stopping returns at once, and the listening-port line
                    // is logged in both cases.
                    WaitForRunState();
                }

                Logger.Instance.LogMessage(string.Format("Listening on port {0}.", TcpListeningPort));
            }
        }

        /// <summary>
        /// </summary>
        public IPluginManager PluginManager { get; }

        /// <summary>
        /// </summary>
        public IApplicationManager ApplicationManager { get; }

        protected void WaitForRunState()
        {
            // i rises by 10 for each delay of roughly 10 ms, so there are at most 1000 passes,
            // about ten seconds. If both managers still are not running, the method returns
            // without an error and the Run getter reports false.
            for (int i = 0; i < 10000 && !AllTasksAreRunning(); i += 10)
            {
                // The delay task is checked in a loop rather than awaited or waited on, so the
                // calling thread stays occupied through each step.
                Task task = Task.Delay(10);
                do
                {
                }
                while (!task.IsCompleted);
            }
        }

        protected bool AllTasksAreRunning()
        {
            return tcpServerSocketTaskManager.Run && PluginManager.Run;
        }
    }
}
