/*
 * Tests the controller's loading of flight histories from a card and its quick-look cache. It
 * shares the InternalStorage fixture, so the program's quantix folder lies on a mounted tmpfs.
 * Card lays out a temp folder as a card with one flight and wraps it as a DroidNativeDrive. The
 * first test loads that card directly and clears the list. It then grants the card through the
 * storage manager's native file system and waits for the histories to return that way. Image
 * writes one manifest entry whose corners lie 0.0002° around its centre, so two RGB images 0.0004°
 * apart in latitude meet edge to edge.
 */
using com.ixberel.pgcs;
using com.ixberel.pgcs.Quantix;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.storage.native;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Quantix.Tests
{
    /// <summary>
    /// Flight histories from an aircraft's SD card and the quick-look images of a flight, through
    /// the controller.
    /// </summary>
    public class FlightHistoryTests : IClassFixture<InternalStorage>
    {
        private readonly InternalStorage internalStorage;
        private readonly EngGUIController controller = (EngGUIController)Composition.Container.GetInstance<IAppController>();
        private readonly IStorageManager storage = Composition.Container.GetInstance<IStorageManager>();

        public FlightHistoryTests(InternalStorage internalStorage)
        {
            this.internalStorage = internalStorage;
        }

        private static JObject Image(int number, string type, double lat, double lon)
        {
            // This is half the side of each image square, in degrees. Corners 1 to 4 run
            // north-west, north-east, south-east and south-west.
            const double half = 0.0002;
            return JObject.FromObject(new
            {
                FileName = $"IMG_{number:0000}.jpg", ImageType = type, ImageNumber = number, CenterLatitude = lat, CenterLongitude = lon,
                Corner1Latitude = lat + half, Corner1Longitude = lon - half, Corner2Latitude = lat + half, Corner2Longitude = lon + half,
                Corner3Latitude = lat - half, Corner3Longitude = lon + half, Corner4Latitude = lat - half, Corner4Longitude = lon - half
            });
        }

        /// <summary>
        /// A card with one flight of field "Alpha" in DIR0001: its plan's name in Manifest, and in
        /// Images two RGB images one above the other, an NDVI image and a thermal one.
        /// </summary>
        private static INativeDrive Card()
        {
            var root = Directory.CreateTempSubdirectory("quantix-card-").FullName;
            Directory.CreateDirectory(Path.Combine(root, "DIR0001", "Manifest"));
            Directory.CreateDirectory(Path.Combine(root, "DIR0001", "Images"));
            // The LOGS folder has a Manifest but no Images, and the test expects it not to count,
            // since only one history is asserted.
            Directory.CreateDirectory(Path.Combine(root, "LOGS", "Manifest"));
            // The manifest file is empty. Its name carries the field name and the timestamp that
            // the loaded flight reports as Alpha and 20200101120000.
            File.WriteAllText(Path.Combine(root, "DIR0001", "Manifest", "FP_Alpha_20200101120000abcde.enc"), "");
            File.WriteAllText(Path.Combine(root, "DIR0001", "Images", "img_manifest.json"), new JObject
            {
                ["Images"] = new JArray(Image(1, "RGB", 47.5, 8.5), Image(2, "RGB", 47.5004, 8.5), Image(3, "NDVI", 47.5, 8.5), Image(4, "THERMAL", 47.5, 8.5))
            }.ToString());
            // The drive is built over the temp folder, whose DriveRoot is granted later in the
            // test.
            return new DroidNativeDrive(new DriveInfo(root));
        }

        [Fact]
        public async Task FlightsOnACardAreFoundWithTheirImagesClearedAndFoundAgainWhenTheCardIsGranted()
        {
            var card = Card();
            // LoadFlightHistories is awaited, and true means the load succeeded.
            Assert.True(await controller.LoadFlightHistories(card));

            var flight = controller.boomFileSystem.FlightHistories.Single();
            Assert.Equal("Alpha", flight.FieldName);
            Assert.Equal("20200101120000", flight.LastFlown);
            // Only images 1 to 3, the RGB and NDVI ones, are loaded in manifest order; the thermal
            // image 4 is not among them.
            Assert.Equal(new[] { 1, 2, 3 }, flight.Images.Select(image => image.ImageNumber));
            // The image list is cached with the flight's zoomed images.
            Assert.True(storage.FileExists(FieldManager.URL_QUICKLOOKZOOM_OVERLAY_PREFIX + "20200101120000/img_cache.json"));

            var first = flight.GetImageByImageNumber(1, "rgb");
            Assert.Equal("IMG_0001.jpg", first.FileName);
            // Image 2 lies 0.0004° north of image 1, so it is image 1's North neighbour, and -1
            // marks no neighbour on the other three sides.
            Assert.Equal(new[] { 2, -1, -1, -1 }, new[] { first.North, first.South, first.East, first.West });
            // The point 47.5001, 8.5001 lies within 0.0002° of both image 1 and image 3. The NDVI
            // type picks image 3, and the type matched here in upper case as "rgb" matched in
            // lower case above.
            Assert.Equal(3, flight.GetImageByCoordinate(new com.ixberel.portable.geo.LatLon(47.5001, 8.5001), "NDVI").ImageNumber);

            controller.ClearFlightHistories();
            Assert.Empty(controller.boomFileSystem.FlightHistories);

            // Granting read and write on the card's root makes the histories load again. The wait
            // polls until one history is listed and loading has ended.
            storage.NativeFileSystem.InvokePermissionGranted(card, card.DriveRoot, Permissions.Read | Permissions.Write);
            RadioTests.WaitFor(() => controller.boomFileSystem.FlightHistories.Count == 1 && !controller.boomFileSystem.FlightHistoriesLoading, 20);
            Assert.Equal(3, controller.boomFileSystem.FlightHistories[0].Images.Count);
        }

        [Fact]
        public void QuickLooksOfAFlightAreCachedAndTheCacheCleaned()
        {
            var field = (AreaDefinition)FlightPlanningTests.Field(47.5, 8.5);
            field.Name = "Quick #1";
            controller.fieldManager.AddOrUpdateField(field);
            // The flight folder is named by timestamp and sits under the field's folder, which is
            // named "name_ID" in the quantix folder. It holds RGB and NDVI images and a corners
            // text.
            var flight = Path.Combine(internalStorage.QuantixFolder, "Quick #1_" + field.ID, "20200101120000");
            Directory.CreateDirectory(flight);
            File.WriteAllText(Path.Combine(flight, "rgb.png"), "rgb");
            File.WriteAllText(Path.Combine(flight, "ndvi.png"), "ndvi");
            File.WriteAllText(Path.Combine(flight, "4corners.txt"), "47.5,8.5");
            try
            {
                // At start the program cleans the caches, which lays out their folders.
                controller.CleanQuickLookCache();
                // The flight is looked up by the same time written as "yyyy-MM-dd HH:mm:ss", and
                // exactly one result is expected.
                var quickLook = controller.fieldManager.GetQuickLookImages(field.ID, "2020-01-01 12:00:00").Single();

                // The result holds the two image paths below the timestamp folder, the corners
                // text, "image", and then two more paths with a 2_ prefix, in that order.
                Assert.Equal(new[] { "20200101120000/ndvi.png", "20200101120000/rgb.png", "47.5,8.5", "image", "20200101120000/2_ndvi.png", "20200101120000/2_rgb.png" }, quickLook);
                // The quick-look prefix plus the RGB path gives the storage key of its cached
                // copy, which the next clean must remove.
                var cached = FieldManager.URL_QUICKLOOK_OVERLAY_PREFIX + quickLook[1];
                Assert.True(storage.FileExists(cached));
                controller.CleanQuickLookCache();
                Assert.False(storage.FileExists(cached));
            }
            finally
            {
                // The field is deleted in finally, so a failed assertion does not leave it for
                // later tests.
                controller.fieldManager.DeleteField(field.ID);
            }
        }
    }
}
