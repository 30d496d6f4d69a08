/*
 * Launches QuantixHost.dll as a child dotnet process with its data and device storage redirected
 * into a temporary folder, and watches its standard output for the lines it must print. While it
 * runs, the test fetches a page and posts a dock change on port 8090, then waits for the app log
 * file. A SIGTERM ends the process, which must exit with code 0, print no D/Looper line and leave
 * the port closed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

namespace Quantix.Tests
{
    /// <summary>
    /// The program's start: the host example runs MainActivity in a process of its own,
    /// since this one has composed the program already.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Must match the port in the expected WebView lines and the URLs below.
        /// </summary>
        private const int PORT = 8090;

        [Fact]
        public void TheStartServesBothPagesIntoTheirFramesLogsToItsFileAndTheEndStopsTheServer()
        {
            // A unique folder per run, deleted in the finally block.
            var root = Directory.CreateTempSubdirectory("quantix-start-").FullName;
            // Waits up to 30 s for port 8090 to be free, so an earlier server cannot answer in
            // place of the new one.
            RadioTests.WaitFor(() => !Answers(), 30);
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "QuantixHost.dll")) { RedirectStandardOutput = true };
            start.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
            start.Environment["QUANTIX_ANDROID_STORAGE"] = Path.Combine(root, "android");
            var output = new BlockingCollection<string>();
            using (var host = new Process { StartInfo = start })
            {
                // Lines are queued from the reader's thread; a null Data marks the end of output
                // and is not queued.
                host.OutputDataReceived += (sender, e) => { if (e.Data != null) output.Add(e.Data); };
                host.Start();
                host.BeginOutputReadLine();
                try
                {
                    var expected = new[]
                    {
                        "D/WebView: http://localhost:8090/av.pgcs.boomerang/index.html: 200",
                        "D/WebView: http://localhost:8090/av.pgcs.quantix/pgcs_eng/pgcs_eng.html: 200",
                        "D/ViewFlipper: shows child 1 (mainFrame)"
                    }.ToList();
                    var watch = Stopwatch.StartNew();
                    // Expected lines may come in any order among others; each line read is removed
                    // if it matches and otherwise dropped. The timeout shrinks with elapsed time,
                    // capping the whole wait at 60 s, and Math.Max keeps it from going negative.
                    while (expected.Count > 0)
                    {
                        Assert.True(output.TryTake(out var line, TimeSpan.FromSeconds(Math.Max(0, 60 - watch.Elapsed.TotalSeconds))), "Not shown: " + string.Join(", ", expected));
                        expected.Remove(line);
                    }
                    using (var client = new HttpClient())
                    {
                        // The served page must refer to its folder under /av.ews.ws/.
                        Assert.Contains("/av.ews.ws/av.pgcs.quantix/pgcs_eng/", client.GetStringAsync("http://127.0.0.1:8090/av.pgcs.quantix/pgcs_eng/pgcs_eng.html").Result);
                        // The host device lays the panels out again on a dock change, on the UI
                        // thread, which logs any failure.
                        var dock = client.PostAsync("http://127.0.0.1:8090/av.pgcs.quantix/api/", new StringContent("{\"cmd\":\"set_ui_control_parms\",\"dock\":\"top\"}")).Result;
                        Assert.True(dock.IsSuccessStatusCode);
                    }
                    // The log file is written every second, under the folder that stands for the
                    // device's storage.
                    var logs = Path.Combine(root, "android", "storage", "emulated", "0", "quantix", "temp");
                    // Both the folder and a file ending in _app.log holding the start line must
                    // appear within 10 s.
                    RadioTests.WaitFor(() => Directory.Exists(logs) && Directory.EnumerateFiles(logs, "*_app.log").Any(log => File.ReadAllText(log).Contains("StartWebServer: starting.")), 10);
                    // Single requires the log folder to hold exactly one file.
                    Assert.Contains("APP VERSION: 1.0.0", File.ReadAllText(Directory.EnumerateFiles(logs).Single()));
                }
                finally
                {
                    // Sends SIGTERM through the kill command, so the host must run where kill
                    // exists.
                    Process.Start("kill", "-TERM " + host.Id).WaitForExit();
                    Assert.True(host.WaitForExit(30000), "The program did not end.");
                    Directory.Delete(root, true);
                }
                Assert.Equal(0, host.ExitCode);
                Assert.DoesNotContain(output, line => line.StartsWith("D/Looper"));
                // A closed port shows the server stopped together with the program.
                Assert.False(Answers());
            }
        }

        /// <summary>
        /// True when a TCP connection to PORT succeeds; a refused connection throws
        /// SocketException, read as false.
        /// </summary>
        private static bool Answers()
        {
            try
            {
                new TcpClient("127.0.0.1", PORT).Dispose();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
