using com.ixberel.pgcs;
using com.ixberel.pgcs.Quantix;
using com.ixberel.portable.application.framework;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Quantix.Tests
{
    /// <summary>
    /// The device's internal storage, which the program takes for the drive of its quantix folder:
    /// a tmpfs mounted on a ".../storage/emulated" folder, for the whole class (mounting needs root).
    /// Meanwhile the device is offline, so the fields the class adds fetch no map tiles in the
    /// background while later tests run.
    /// </summary>
    public sealed class InternalStorage : IDisposable
    {
        private const string PROBE = "QUANTIX_INTERNET_PROBE_URL";
        private readonly IHostDevice hostDevice = Composition.Container.GetInstance<IHostDevice>();
        private readonly string probe = Environment.GetEnvironmentVariable(PROBE);

        public string Root { get; } = Path.Combine(Directory.CreateTempSubdirectory("quantix-internal-").FullName, "storage", "emulated");

        public InternalStorage()
        {
            Environment.SetEnvironmentVariable(PROBE, "http://127.0.0.1:1/");
            RadioTests.WaitFor(() => !hostDevice.HasInternetConnection, 20);
            Directory.CreateDirectory(Root);
            DriveTests.Run("mount", "-t tmpfs -o size=200m quantix-internal " + Root);
        }

        public string QuantixFolder => Path.Combine(Root, "0", "quantix");

        public void Dispose()
        {
            Process.Start("umount", "-l " + Root).WaitForExit();
            Environment.SetEnvironmentVariable(PROBE, probe);
            RadioTests.WaitFor(() => hostDevice.HasInternetConnection, 20);
        }
    }

    /// <summary>
    /// Fields through the controller's field manager.
    /// </summary>
    public class FieldTests : IClassFixture<InternalStorage>
    {
        private readonly InternalStorage internalStorage;
        private readonly FieldManager fieldManager = ((EngGUIController)Composition.Container.GetInstance<IAppController>()).fieldManager;
        private readonly IStorageManager storage = Composition.Container.GetInstance<IStorageManager>();

        public FieldTests(InternalStorage internalStorage)
        {
            this.internalStorage = internalStorage;
        }

        private static AreaDefinition Field(double south, string name)
        {
            var field = (AreaDefinition)FlightPlanningTests.Field(south, 8.5);
            field.Name = name;
            field.CropType = "Corn";
            field.LastFlown = "Never";
            return field;
        }

        private bool Stored(AreaDefinition field)
        {
            return storage.GetExistingDocumentsOfType(storage.AccountTokenDefault, "QuantixField").Any(document => document.Id == field.ID);
        }

        [Fact]
        public void FieldsAreStoredAndExportedToAndImportedFromTheDrive()
        {
            var kept = Field(47.5, "Kept #1");
            var exported = Field(47.51, "Exported #1");
            // A name with quotes, stored on a device that writes a decimal comma.
            var quoted = Field(47.52, "Pivot \"B\"");
            Assert.True(fieldManager.AddOrUpdateField(kept));
            Assert.True(FlightPlanningTests.OnGermanDevice(() => fieldManager.AddOrUpdateField(quoted)));
            Assert.True(fieldManager.AddOrUpdateField(exported));
            exported.Name = "Exported #2";
            fieldManager.AddOrUpdateField(exported);
            Assert.Equal("Exported #2", fieldManager.Fields[exported.ID].Name);

            // Saving one field writes every field.json into the drive's quantix folder.
            fieldManager.SaveAreaOfInterest(exported);
            var folder = Path.Combine(internalStorage.QuantixFolder, "Exported #2_" + exported.ID);
            Assert.True(File.Exists(Path.Combine(folder, "field.json")));
            Assert.True(File.Exists(Path.Combine(internalStorage.QuantixFolder, "Kept #1_" + kept.ID, "field.json")));

            // Loading takes the fields from the store at once, then those only on the drive.
            storage.DeleteDocument(storage.AccountTokenDefault, exported.ID);
            fieldManager.LoadAreasOfInterest();
            Assert.Equal("Kept #1", fieldManager.GetField(kept.ID).Name);
            Assert.Equal("Pivot \"B\"", fieldManager.GetField(quoted.ID).Name);
            RadioTests.WaitFor(() => fieldManager.GetField(exported.ID) != null && Stored(exported), 20);
            Assert.Equal("Exported #2", fieldManager.GetField(exported.ID).Name);

            Assert.True(fieldManager.DeleteField(exported.ID));
            Assert.Null(fieldManager.GetField(exported.ID));
            Assert.False(Stored(exported));
            Assert.False(Directory.Exists(folder));
            fieldManager.DeleteField(kept.ID);
            fieldManager.DeleteField(quoted.ID);
        }

        [Fact]
        public void LoadingTheFieldsDeletesTempFilesOlderThanThirtyDays()
        {
            var temp = Directory.CreateDirectory(Path.Combine(internalStorage.QuantixFolder, "temp")).FullName;
            var old = Path.Combine(temp, "old_app.log");
            var recent = Path.Combine(temp, "recent_app.log");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            // On Linux the creation time is set as the last write time, which it then reads.
            File.SetCreationTime(old, DateTime.Now.AddDays(-40));

            fieldManager.LoadAreasOfInterest();
            RadioTests.WaitFor(() => !File.Exists(old), 20);
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void AStoredFieldGetsAFlightPlanAndItsCoverageChecked()
        {
            _ = FlightPlanningTests.Terrain;
            var field = Field(47.5, "Planned #1");
            fieldManager.AddOrUpdateField(field);
            try
            {
                var plan = JObject.Parse(fieldManager.GenerateFlightPlanJson(field.ID, FlightPlanningTests.Home, FlightPlanningTests.Home, "1.0", "farmer", 100, 70));
                Assert.Equal("Takeoff", (string)plan["Waypoints"].First["Type"]);
                Assert.Equal("Land", (string)plan["Waypoints"].Last["Type"]);
                Assert.Null(fieldManager.GenerateFlightPlanJson(Guid.NewGuid().ToString(), FlightPlanningTests.Home, FlightPlanningTests.Home, "1.0", "farmer", 100, 70));

                // The map tiles of a new field are not all in yet, so it is not cached.
                Assert.Equal(JObject.Parse("{ \"has_dted_coverage\": false, \"has_maptile_coverage\": false, \"field_cached\": false }"),
                             fieldManager.CheckCachedCoverageOnly(field), JToken.EqualityComparer);
            }
            finally
            {
                fieldManager.DeleteField(field.ID);
            }
        }
    }
}
