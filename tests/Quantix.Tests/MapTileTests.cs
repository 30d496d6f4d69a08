/*
 * Drives map tiles end to end: HTTP requests to the running overlays plugin, and coverage requests
 * to the provider manager taken from the composition container. Tile servers are replaced by files
 * under Composition.MapServices.Root, which ServeTile writes so that a test controls which tiles
 * exist. EnsureCoverage subscribes to the manager's update event, records the statuses of one
 * provider until a given final status arrives, and then unsubscribes. The manager, storage and
 * cached tiles come from the same container in every test, so a package or cache file written by
 * one test is still present in later ones. The coverage test also depends on the order of calls,
 * because the provider works through its requests in turn.
 */
using com.ixberel.pgcs;
using com.ixberel.pgcs.Quantix;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.esri;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.mef;
using com.ixberel.portable.storage.native;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace Quantix.Tests
{
    /// <summary>
    /// Map tiles and tile packages through the running overlays plugin
    /// and the composed provider manager, with the outside servers replaced on this machine.
    /// </summary>
    public class MapTileTests
    {
        /// <summary>
        /// Route prefix of the plugin's tile API; the tile cache in isolated storage uses the same
        /// path, so a URL and its cache file share the same text.
        /// </summary>
        private const string Tiles = "/av.pgcs.overlays/api/tiles/arcgis/";

        /// <summary>
        /// Resolved from the container on each use, so the tests all act on the one manager
        /// instance.
        /// </summary>
        private static IMaptileProviderManager Manager => Composition.Container.GetInstance<IMaptileProviderManager>();

        private static IIsolatedAppStorage Storage => Composition.Container.GetInstance<IIsolatedAppStorage>();

        /// <summary>
        /// Writes a tile of the given service on the replacement server; its text makes it more than
        /// the 100 bytes the providers take for a bad tile.
        /// </summary>
        private static string ServeTile(string service, int z, int row, int col)
        {
            // Padded to 160 characters; the text names service, level, row and column, so a body
            // can be matched to the tile it came from.
            var content = $"tile {service} {z}/{row}/{col} ".PadRight(160, '#');
            // The replacement server lays tiles out as arcgis/<service>/<level>/<row>/<column>,
            // with the service name in its server-side casing.
            var path = Path.Combine(Composition.MapServices.Root, "arcgis", service, z.ToString(), row.ToString(), col.ToString());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return content;
        }

        /// <summary>
        /// Starts a coverage request for one provider and blocks until that provider reports the
        /// status last, or fails after 30 s. It returns every update seen in order, each with the
        /// estimate carried at that point.
        /// </summary>
        private static List<(EnsureCoverageStatus Status, IDownloadTilesEstimate Estimate)> EnsureCoverage(
            Tuple<double, double, double, double> box, bool online, string provider, EnsureCoverageStatus last, bool estimateOnly = false)
        {
            var updates = new List<(EnsureCoverageStatus, IDownloadTilesEstimate)>();
            var done = new ManualResetEventSlim();
            OnEnsureCoverageUpdate handler = (p, nsew, status, estimate) =>
            {
                // Every provider's updates come through the one event, so updates from others are
                // dropped; the list is locked because the handler can run on another thread than
                // the waiting test.
                if (p.ProviderName != provider) return;
                lock (updates) updates.Add((status, estimate));
                if (status == last) done.Set();
            };
            Manager.ensureCoverageUpdate += handler;
            try
            {
                Manager.EnsureCoverage(box, online, estimateOnly, provider, 200);
                // On a timeout, the failure message lists the statuses that did arrive, which
                // shows where the sequence stopped.
                Assert.True(done.Wait(30000), string.Join(", ", updates.Select(u => u.Item1)));
            }
            finally
            {
                // Unsubscribes even on failure, so a handler from an earlier test never records or
                // signals in a later one.
                Manager.ensureCoverageUpdate -= handler;
            }
            return updates;
        }

        [Fact]
        public void TheOverlaysPluginListsTheBaseMapProviders()
        {
            var reply = Http.Get("/av.pgcs.overlays/api/?cmd=get_map_tile_providers");
            Assert.StartsWith("HTTP/1.1 200 OK", reply.Head);
            // The display names must come in this exact order, and the first provider's base_url
            // points back into the plugin's own tile route.
            var providers = (JArray)JObject.Parse(reply.Body)["tile_providers"];
            Assert.Equal(new[] { "esri world imagery", "esri world boundaries and places", "esri world streets" },
                providers.Select(p => (string)p["display_name"]));
            Assert.Equal(Tiles + "world_imagery/", (string)providers[0]["base_url"]);
        }

        [Fact]
        public void ATileComesFromTheCacheOrFromTheTileServerWithAToken()
        {
            var hostDevice = Composition.Container.GetInstance<IHostDevice>();
            // Waits up to 10 s (100 × 100 ms) for the host to report a connection; the loop does
            // not fail if none comes.
            for (var i = 0; i < 100 && !hostDevice.HasInternetConnection; i++) Thread.Sleep(100);

            // A tile in the local cache is served as it is.
            var cached = "cached tile ".PadRight(200, '*');
            // The file is written straight into the cache path that the tile URL maps to, and the
            // reply must be its exact text.
            Storage.CreateDirectory(Tiles + "world_street_map/3/2/");
            using (var writer = new StreamWriter(Storage.CreateFile(Tiles + "world_street_map/3/2/5")))
            {
                writer.Write(cached);
            }
            Assert.Equal(cached, Http.Get(Tiles + "world_street_map/3/2/5").Body);

            // A tile not cached is downloaded with a token (the server refuses a request without one),
            // answered at once and kept in the cache.
            var served = ServeTile("World_Imagery", 4, 5, 6);
            // Asks the replacement server directly with no token and expects a refusal, so the 200
            // reply on the next lines shows that the plugin added one.
            Assert.Equal(498, (int)new HttpClient().GetAsync($"http://127.0.0.1:{Composition.MapServices.Port}/ArcGIS/rest/services/World_Imagery/MapServer/tile/4/5/6").Result.StatusCode);
            var reply = Http.Get(Tiles + "world_imagery/4/5/6");
            Assert.StartsWith("HTTP/1.1 200 OK", reply.Head);
            Assert.Equal(served, reply.Body);
            // The cache file is written after the reply is sent, so the test polls for up to 5 s
            // before asserting that it exists.
            for (var i = 0; i < 50 && !Storage.FileExists(Tiles + "world_imagery/4/5/6"); i++) Thread.Sleep(100);
            Assert.True(Storage.FileExists(Tiles + "world_imagery/4/5/6"));

            // A tile the server lacks is not found, and so is a tile of no provider.
            Assert.Contains(" 404 ", Http.Get(Tiles + "world_imagery/4/5/7").Head.Split('\n')[0]);
            Assert.Contains(" 404 ", Http.Get("/av.pgcs.overlays/api/tiles/nowhere/4/5/6").Head.Split('\n')[0]);
        }

        [Fact]
        public void EnsureCoverageDownloadsRegistersAndKeepsATilePackage()
        {
            // A box of about 500 m; one tile at level 12 covers it.
            var box = Tuple.Create(40.0200, 40.0150, -105.2650, -105.2700);
            // The one tile at level 12 that this box needs; the estimate and the package are built
            // from it.
            var served = ServeTile("World_Street_Map", 12, 1550, 850);

            // An estimate alone is reported and downloads nothing; the provider's requests are
            // taken in turn, so the box is still not covered once the next one is done.
            var estimateBox = Tuple.Create(40.0300, 40.0250, -105.2650, -105.2700);
            Assert.Equal(new[] { EnsureCoverageStatus.DOWNLOADING, EnsureCoverageStatus.Estimated },
                EnsureCoverage(estimateBox, true, "esri world streets", EnsureCoverageStatus.Estimated, true).Select(u => u.Status));

            // A real download reports DOWNLOADING, then Estimated with the estimate, then
            // ESRI_COVERED once the package is registered.
            var updates = EnsureCoverage(box, true, "esri world streets", EnsureCoverageStatus.ESRI_COVERED);
            Assert.Equal(new[] { EnsureCoverageStatus.DOWNLOADING, EnsureCoverageStatus.Estimated, EnsureCoverageStatus.ESRI_COVERED },
                updates.Select(u => u.Status));
            var estimate = updates[1].Estimate;
            Assert.Equal(112, estimate.TotalTilesToDownload);
            // The estimated size equals the length of the one tile the replacement server holds
            // for this service.
            Assert.Equal(served.Length, estimate.TotalSize);
            // The provider keeps its list of registered packages in this file, and the list must
            // now name a package under world_street_map/tpk/.
            using (var reader = new StreamReader(Storage.OpenFile(Tiles + "world_street_map/tpkProviders.json", com.ixberel.portable.IsolatedStorage.EnumFileMode.Open)))
            {
                Assert.Contains("world_street_map/tpk/", reader.ReadToEnd());
            }

            // The tile now comes from the package, though the server no longer has it.
            File.Delete(Path.Combine(Composition.MapServices.Root, "arcgis", "World_Street_Map", "12", "1550", "850"));
            Assert.Equal(served, Http.Get(Tiles + "world_street_map/12/1550/850.png").Body);
            Assert.False(Manager.GetMaptileProvider("esri world streets").CheckExistingCoverage(estimateBox));
            // The box is covered: a second request downloads nothing.
            Assert.Equal(EnsureCoverageStatus.ESRI_COVERED, EnsureCoverage(box, true, "esri world streets", EnsureCoverageStatus.ESRI_COVERED).Single().Status);

            // The next Run loads the saved package list.
            var provider = (EsriMaptileProviderBase)Manager.GetMaptileProvider("esri world streets");
            // Stopping the manager and clearing the in-memory package list means the coverage
            // found after restarting can only come from the saved list.
            Manager.Run = false;
            provider.TpkMaptileProviders.Clear();
            Manager.Run = true;
            Assert.True(provider.CheckExistingCoverage(box));

            // A box of more tiles than a package may hold is refused after the estimate.
            var large = EnsureCoverage(Tuple.Create(41.0, 40.0, -104.0, -105.0), true, "esri world streets", EnsureCoverageStatus.FailureBoundingBoxTooLarge);
            Assert.True(large.Last().Estimate.TotalTilesToDownload > EsriMaptileProviderKeys.DOWNLOAD_MAX_COUNT_FOR_TPK);
        }

        [Fact]
        public void AFieldsMapCoverageIsReadyOnceEachQuarterHasThePackagesOfAllThreeProviders()
        {
            var hostDevice = Composition.Container.GetInstance<IHostDevice>();
            RadioTests.WaitFor(() => hostDevice.HasInternetConnection, 20);
            foreach (var service in new[] { "World_Imagery", "Reference/World_Transportation", "World_Street_Map" })
            {
                // The same tile is served for all three services, because the field's quarters ask
                // each provider for the same boxes.
                ServeTile(service, 12, 1632, 696);
            }
            var fieldManager = ((EngGUIController)Composition.Container.GetInstance<IAppController>()).fieldManager;
            var field = (AreaDefinition)FlightPlanningTests.Field(34.308, -118.803);
            // The field is added before the coverage request and deleted in finally, so a timeout
            // does not leave it behind for other tests.
            fieldManager.AddOrUpdateField(field);
            try
            {
                // The three providers ask for the same quarter boxes; each gets its own package.
                fieldManager.EnsureDtedAndMaptileProviderCoverage(field.ID);
                // Ready is reached only after every provider has finished the packages for all the
                // field's quarters; the wait allows up to 120.
                RadioTests.WaitFor(() => fieldManager.GetMaptileProviderCoverageStatus(field.ID) == EnsureCoverageStatus.Ready, 120);
            }
            finally
            {
                fieldManager.DeleteField(field.ID);
            }
        }

        [Fact]
        public void OfflineTheCoverageStatusSaysNoInternet()
        {
            var box = Tuple.Create(45.0100, 45.0000, 7.0100, 7.0000);
            // The wait ends on NO_INTERNET_CONNECTION, yet the single update recorded is asserted
            // as FailureNoInternetConnection, so the two statuses must compare equal.
            var updates = EnsureCoverage(box, false, "esri world imagery", EnsureCoverageStatus.NO_INTERNET_CONNECTION);
            Assert.Equal(EnsureCoverageStatus.FailureNoInternetConnection, updates.Single().Status);
        }

        [Fact]
        public void ATilePackageIsImportedFromADriveAndUnpacked()
        {
            // A fresh folder per run, so files left by earlier runs cannot change what the
            // importer finds.
            var drive = new TestDrive(Path.Combine(Path.GetTempPath(), "quantix-drive-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(drive.DriveRoot + "/tpk");
            // Three entries, each holding its own name as text, so the count and paths after
            // extraction can be checked.
            using (var zip = ZipFile.Open(drive.DriveRoot + "/tpk/field.tpk", ZipArchiveMode.Create))
            {
                foreach (var name in new[] { "v101/Layers/conf.xml", "v101/Layers/_alllayers/L00/r0000c0000.bundle", "v101/Layers/_alllayers/L00/r0000c0000.bundlx" })
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name);
                }
            }
            var importer = new EsriMaptileCacheImporter();

            // Returns the drive-relative paths of the copied packages; the package lands under
            // /imported/tpk/ in isolated storage.
            var copied = importer.CopyCompactMaptileCacheTpkFilesFromNativeStorageToIsolatedStorage(drive, "/tpk/", Storage, "/imported/tpk/", Manager);
            Assert.Equal(new[] { "/tpk/field.tpk" }, copied);
            // The package is taken off a USB (on-the-go) drive.
            Assert.False(File.Exists(drive.DriveRoot + "/tpk/field.tpk"));

            // Extracts into /imported/cache/<package name without .tpk>/, so field.tpk ends up
            // under /imported/cache/field/.
            var result = importer.ExtractEsriCompactMaptileCacheTpkFileInIsolatedStorageToIsolatedStorageRelocationBase(Storage, "/imported/tpk/", "/imported/cache/", Manager).Single();
            Assert.Equal(3, result.FileCountOfZipFile);
            Assert.Equal("/imported/cache/field/v101/Layers/conf.xml", result.PathInIsolatedStorageOfConfigFile);
            // Bundles are named as the tile lookup reads them.
            Assert.True(Storage.FileExists("/imported/cache/field/v101/Layers/_alllayers/L00/R0000C0000.bundlx"));
            Directory.Delete(drive.DriveRoot, true);
        }

        /// <summary>
        /// A USB drive plugged in on the go, over a folder; the members the importer calls.
        /// </summary>
        private class TestDrive : INativeDrive
        {
            /// <summary>
            /// Drive paths start with "/" and are simply appended to DriveRoot, so "/tpk/" maps to
            /// &lt;root&gt;/tpk/.
            /// </summary>
            public TestDrive(string root) => DriveRoot = root;
            public string DriveRoot { get; }
            public EnumDriveType DriveType => EnumDriveType.OtgDevice;
            public bool DirectoryExists(string path) => Directory.Exists(DriveRoot + path);
            /// <summary>
            /// Returned names keep the drive-relative form by prefixing the requested path, so that
            /// path must end in "/" for the results to be valid paths.
            /// </summary>
            public IEnumerable<string> EnumerateFiles(string path) => Directory.GetFiles(DriveRoot + path).Select(file => path + Path.GetFileName(file));
            public Stream OpenFile(string path, com.ixberel.portable.storage.native.EnumFileMode fileMode) => File.OpenRead(DriveRoot + path);
            public void DeleteFile(string path) => File.Delete(DriveRoot + path);
            public string Name => throw new NotImplementedException();
            public string VolumeLabel => throw new NotImplementedException();
            public string Format => throw new NotImplementedException();
            public bool Ready => throw new NotImplementedException();
            public long Size => throw new NotImplementedException();
            public long FreeSpace => throw new NotImplementedException();
            public Permissions Permissions { get; set; }
            public void CreateDirectory(string path) => throw new NotImplementedException();
            public Stream CreateFile(string path) => throw new NotImplementedException();
            public void DeleteDirectory(string path) => throw new NotImplementedException();
            public bool FileExists(string path) => throw new NotImplementedException();
            public DateTimeOffset GetLastWriteTime(string path) => throw new NotImplementedException();
            public IEnumerable<string> EnumerateDirectories(string path) => throw new NotImplementedException();
            public IEnumerable<IFileInfo> EnumerateFileInfos(IEnumerable<string> files) => throw new NotImplementedException();
            public string GetSystemPath(string path) => throw new NotImplementedException();
            public byte[] ReadAllBytes(string path) => throw new NotImplementedException();
        }
    }
}
