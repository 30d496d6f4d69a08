/*
 * Keeps the set of survey fields (AreaDefinition objects keyed by ID) in memory, loads them from
 * storage-manager documents and mirrors each one as field.json in its own folder on the native
 * drive. Flight plans are built from a stored field through MissionPlanner and the DTED provider.
 * While the run state is on, a background loop asks the maptile manager and the DTED provider for
 * coverage around each field that is not yet ready, and their update events are routed back to the
 * matching field by bounding box. Quicklook and zoom images in the mission folders are copied into
 * isolated app storage under URL-style cache paths, and each copied path is recorded in a
 * cache_meta.txt list so CleanCache can remove it later. LoadAreasOfInterest fills the dictionary
 * that every lookup reads, and OnRunStateChanged(false) expects an earlier
 * OnRunStateChanged(true), which creates the cancellation source it cancels.
 */
using com.ixberel.pgcs.Quantix.FileSystemUtils;
using com.ixberel.pgcs;
using com.ixberel.pgcs.FlightPlanManager;
using com.ixberel.portable;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.CouchbaseLite;
using com.ixberel.portable.esri;
using com.ixberel.portable.geo;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.mef;
using com.ixberel.portable.storage.native;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EnumFileMode = com.ixberel.portable.storage.native.EnumFileMode;
using IsolatedFileMode = com.ixberel.portable.IsolatedStorage.EnumFileMode;

namespace com.ixberel.pgcs.Quantix
{
	/// <summary>
	/// Implements the load, save and plan-generation hooks of FlightPlanManagerBase over the shared
	/// fields dictionary, and adds the native-drive and cache file handling around it.
	/// </summary>
	public class FieldManager : FlightPlanManagerBase, IFieldManager
	{
		private const string TAG = "FieldManager";

		/// <summary>
		/// Maptile padding in meters: the full value pads two sides of each quarter box when
		/// coverage is requested, and the half value (1500) is the tolerance used when an edited
		/// field is compared with its cached extent.
		/// </summary>
		private const int FULL_BOUNDING_BOX_PAD_METERS = 3000;
		private const int HALF_BOUNDING_BOX_PAD_METERS = FULL_BOUNDING_BOX_PAD_METERS / 2;

		/// <summary>
		/// DTED padding in meters: the full value (3000) is used when DTED coverage is requested,
		/// and the half value (1500) is used when CheckCachedCoverageOnly checks existing DTED
		/// coverage.
		/// </summary>
		private const int FULL_DTED_BOUNDING_BOX_PAD_METERS = 3000;
		private const int HALF_DTED_BOUNDING_BOX_PAD_METERS = FULL_DTED_BOUNDING_BOX_PAD_METERS / 2;

		private const string QUANTIX_FLIGHT_PLAN_DOCUMENT_TYPE = "QuantixFlightPlan";
		/// <summary>
		/// Type tag under which each field's JSON is saved and then queried back in
		/// LoadAreasOfInterest.
		/// </summary>
		private const string QUANTIX_FIELD_DOCUMENT_TYPE = "QuantixField";

		private const string NATIVE_FIELD_FOLDER = "quantix/";

		/// <summary>
		/// Twelve-hour display form with an AM/PM marker, returned to callers of
		/// GetQuickLookHistory.
		/// </summary>
		private const string QUANTIX_MISSION_HISTORY_DATE_DISPLAY = "yyyy-MM-dd hh:mm tt";
		/// <summary>
		/// Fourteen-digit, 24-hour stamp from year through seconds, used as the mission folder
		/// name; GetResumedFlightFormattedDate depends on that fixed 14-character length.
		/// </summary>
		private const string QUANTIX_MISSION_DIRECTORY_DATE_DISPLAY = "yyyyMMddHHmmss";

		// These are URL paths and NOT File system Paths!
		public const string URL_QUICKLOOK_OVERLAY_PREFIX     = "/av.pgcs.overlays/api/tiles/arcgis/world_imagery/quicklooks/";
		/// <summary>
		/// Both prefixes are isolated-storage paths: cached files sit in per-flight subfolders
		/// beneath them, and a cache_meta.txt listing them sits directly under each prefix.
		/// </summary>
		public const string URL_QUICKLOOKZOOM_OVERLAY_PREFIX = "/av.pgcs.overlays/api/tiles/arcgis/world_imagery/quicklookzooms/";		

		private const int MAX_CONCURRENT_TASKS = 4;

		private readonly List<string> dtedCoverageMap;
		private readonly ConcurrentDictionary<string, EnsureDtedCoverageStatus> dtedCoverageStatus;
		/// <summary>
		/// The shared field store, keyed by AreaDefinition.ID; it is read and written by callers,
		/// by the load task and by the coverage loop thread, so readers iterate over ToList or
		/// ToArray snapshots.
		/// </summary>
		internal ConcurrentDictionary<string, AreaDefinition> fields;
		private readonly IList<string> fieldsAwaitingCoverage;
		private readonly IHostDevice hostDevice;
		private readonly IMaptileProviderManager maptileProviderManager;
		private readonly IStorageManager storageManager;
		/// <summary>
		/// Backing value for EnableCoverageChecking; while it is false, the coverage loop only logs
		/// each pass.
		/// </summary>
		protected bool enableCoverageChecking;
		public IImageManipulator ImageManipulator { get; set; }
		public BoomFileSystem boomFileSystem;

		/// <summary>
		/// Replaced on every OnRunStateChanged(true) and cancelled on OnRunStateChanged(false),
		/// which ends the coverage loop started with its token.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;

		/// <summary>
		/// Only stores the collaborators and creates empty collections; the field dictionary stays
		/// empty until LoadAreasOfInterest runs.
		/// </summary>
		public FieldManager(IStorageManager storageManager,
			BoomFileSystem boomFileSystem,
			IDtedProvider dtedProvider,
			IContingencyAnnotator contingencyAnnotator,
			IMaptileProviderManager maptileProviderManager,
			IHostDevice hostDevice)
		{
			this.storageManager = storageManager;
			this.boomFileSystem = boomFileSystem;//use GetDrive with true to get a SD Card if available
			DtedProvider = dtedProvider;
			this.maptileProviderManager = maptileProviderManager;
			this.hostDevice = hostDevice;	
			dtedCoverageMap = new List<string>();			
			fieldsAwaitingCoverage = new List<string>();
			dtedCoverageStatus = new ConcurrentDictionary<string, EnsureDtedCoverageStatus>();
			fields = new ConcurrentDictionary<string, AreaDefinition>();
		}

		private IDtedProvider DtedProvider { get; set; }

		/// <summary>
		/// Builds a new dictionary from a snapshot of the values on every read, so callers cannot
		/// change the store through it, and every GetField call pays for a full copy.
		/// </summary>
		public IReadOnlyDictionary<string, AreaDefinition> Fields
		{
			get { return fields.Values.ToList().ToDictionary(field => field.ID); }
		}

		/// <summary>
		/// Returns null when the field ID is not loaded; a MissionError from planning propagates to
		/// the caller unchanged.
		/// </summary>
		public override string GenerateFlightPlanJson(
			string fieldID,
			LatLon takeoff,
			LatLon land,
			string gcsVersion,
			string imagingUserType,
			double imagingAgl,
			double imagingOverlap)
		{
			string flightPlanJson = null;
			FlightPlan flightPlan = GenerateFlightPlan(fieldID, takeoff, land, gcsVersion, imagingUserType, imagingAgl, imagingOverlap);

			if (flightPlan != null)
			{
				flightPlanJson = flightPlan.ToJson();
			}

			return flightPlanJson;
		}

		/// <summary>
		/// Looks the field up by ID and plans with a fresh MissionPlanner, giving it the DTED
		/// provider for terrain; an unknown ID returns null rather than throwing.
		/// </summary>
		public FlightPlan GenerateFlightPlan(
			string fieldID,
			LatLon takeoff,
			LatLon land,
			string gcsVersion,
			string imagingUserType,
			double imagingAgl,
			double imagingOverlap)
		{
			AreaDefinition field = null;
			if (fields.TryGetValue(fieldID, out field))
			{
				MissionPlanner missionPlanner = new MissionPlanner();
				FlightPlan flightPlan = null;

				try
				{
					flightPlan = missionPlanner.GetMission(field, takeoff, land, DtedProvider, gcsVersion, imagingUserType, imagingAgl, imagingOverlap);
				}
				catch (MissionError e)
				{
					if (e.latLons != null)
					{
						foreach (LatLon latLon in e.latLons)
						{
						}
					}
					// A bare throw keeps the original stack trace of the MissionError for the
					// caller.
					throw;
				}

				return flightPlan;
			}

			return null;
		}

		/// <summary>
		/// Same lookup-and-plan flow as GenerateFlightPlan, but MissionPlanner.ResumeCollect
		/// continues from the given path and last waypoint instead of planning a fresh mission.
		/// </summary>
		public FlightPlan GenerateResumeFlightPlan(string fieldID,
			IList<IWaypoint> path,
			Waypoint last,
			LatLon takeoff,
			LatLon land,
			string gcsVersion,
			string imagingUserType,
			double imagingAgl,
			double imagingOverlap)
		{
			AreaDefinition field = null;
			if (fields.TryGetValue(fieldID, out field))
			{
				MissionPlanner missionPlanner = new MissionPlanner();
				FlightPlan flightPlan = null;

				try
				{
					List<Waypoint> resumePath = new List<Waypoint>();
					// The typed foreach casts each IWaypoint to Waypoint, so a path element of
					// another IWaypoint type throws InvalidCastException here.
					foreach (Waypoint p in path)
						resumePath.Add(p);
					flightPlan = missionPlanner.ResumeCollect(resumePath, last, takeoff, field, land, DtedProvider, gcsVersion, imagingUserType, imagingAgl, imagingOverlap);
				}
				catch (MissionError e)
				{
					if (e.latLons != null)
					{
						foreach (LatLon latLon in e.latLons)
						{
						}
					}
					throw;
				}

				return flightPlan;
			}

			return null;
		}

		/// <summary>
		/// Reloads the store from storage documents and then, on a background task, runs the
		/// native-drive upkeep; the method returns before that task finishes, so fields imported
		/// from the drive appear later.
		/// </summary>
		public override void LoadAreasOfInterest()
		{			
			// Clearing first means a field whose document no longer exists does not survive the
			// reload.
			fields.Clear();
			
			var docs = storageManager.GetExistingDocumentsOfType(storageManager.AccountTokenDefault, QUANTIX_FIELD_DOCUMENT_TYPE);
			foreach(var doc in docs)
			{
			   object content = null;
			   // Documents without a content property are skipped silently.
			   if(doc.Properties.TryGetValue("content", out content))
			   {
					var areaDef = AreaDefinition.FromJson((string)content);
					// A loaded name that matches an already loaded field gets a fresh default name
					// such as "Area #3", not a variant of its own name; TryAdd then keeps the
					// first field seen for a duplicate ID.
					if (FieldListContainsName(areaDef.Name))
					{
						areaDef.Name = GenerateFieldName ();
					}
					fields.TryAdd(areaDef.ID, areaDef);					
				}
			}

            Task.Factory.StartNew(() =>
            {
				// Order matters: the import runs before the export, so fields found only on the
				// drive are added first and are then written back together with the rest.
				CleanTempNativeStorage();
				ImportFieldsFromNativeStorage();
				ExportFieldsToNativeStorage();
            });
		}

		/// <summary>
		/// Persists one field as a document, then rewrites field.json for every field on the native
		/// drive, not just this one.
		/// </summary>
		public void SaveAreaOfInterest(AreaDefinition field)
		{
			SaveDocument(field.ID, QUANTIX_FIELD_DOCUMENT_TYPE, field.ToJson());
			ExportFieldsToNativeStorage();
		}

		public string GenerateFieldName()
		{
			return GenerateFieldName("Area #");
		}

		/// <summary>
		/// Appends 1, 2, 3 and so on to the base until the result is not an existing field name;
		/// for example, with "Area #1" and "Area #2" taken, it checks both and returns "Area #3".
		/// </summary>
		public string GenerateFieldName(string fieldNameBase)
		{
			var increment = 1;
			string checkString = fieldNameBase + increment++;
			while (FieldListContainsName(checkString))
			{
				checkString = fieldNameBase + increment++;
			}
			return checkString;
		}

		/// <summary>
		/// Writes every field's document without touching the native drive; the export happens
		/// separately in SaveAreaOfInterest and on run-state off.
		/// </summary>
		public override void SaveAreasOfInterest()
		{
			foreach (var field in fields.Values.ToList())
			{
				SaveDocument(field.ID, QUANTIX_FIELD_DOCUMENT_TYPE, field.ToJson());
			}
		}

		/// <summary>
		/// Removes the document, the in-memory entry and the field's drive folder (safe name,
		/// underscore, ID); an unknown ID touches nothing and returns false, and the result
		/// reflects only the document deletion.
		/// </summary>
		public bool DeleteField(string fieldID)
		{
			var deleted = false;

			if (fields.ContainsKey(fieldID))
			{
				deleted = storageManager.DeleteDocument(storageManager.AccountTokenDefault, fieldID);
				AreaDefinition af;
				fields.TryRemove(fieldID, out af);

				INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);

				if (driveToUse != null)
				{
					var folderName = af.FileSystemSafeName + "_" + af.ID;
					var folderPath = boomFileSystem.GetQuantixDirectory(driveToUse) + folderName;

					driveToUse.DeleteDirectory(folderPath);
				}
			}

			return deleted;
		}
			
		/// <summary>
		/// Replaces an existing entry or adds a new one, asks for coverage only when run is set,
		/// then saves every field's document; the result is true on every path that returns.
		/// </summary>
		public bool AddOrUpdateField(AreaDefinition field)
		{
			if (fields.ContainsKey(field.ID))
			{
				fields[field.ID] = field;
			}
			else
			{
				fields.TryAdd(field.ID, field);
			}

			if (run)
			{
				EnsureDtedAndMaptileProviderCoverage(field);
			}

			SaveAreasOfInterest();

			return true;
		}

		/// <summary>
		/// Unknown IDs are ignored; otherwise it goes to the AreaDefinition overload, which
		/// requests both kinds of coverage.
		/// </summary>
		public void EnsureDtedAndMaptileProviderCoverage(string fieldID)
		{
			AreaDefinition field = GetField(fieldID);
			
			if (field != null)
			{
				EnsureDtedAndMaptileProviderCoverage(field);
			}
		}
		
		public bool HasDtedAndMaptileProviderCoverage(string fieldID)
		{
			return HasDtedCoverage(fieldID) && HasMaptileProviderCoverage(fieldID);
		}

		/// <summary>
		/// Ready means the field's DTED coverage status, which DtedProviderOnEnsureCoverageUpdate
		/// sets, has reached EnsureDtedCoverageStatus.Ready.
		/// </summary>
		public bool HasDtedCoverage(string fieldID)
		{
			return GetDtedCoverageStatus(fieldID) == EnsureDtedCoverageStatus.Ready;
		}

		public bool HasMaptileProviderCoverage(string fieldID)
		{
			return GetMaptileProviderCoverageStatus(fieldID) == EnsureCoverageStatus.Ready;
		}

		/// <summary>
		/// Uses the dictionary indexer, so this and the three methods below throw
		/// KeyNotFoundException for an ID that is not loaded.
		/// </summary>
		public EnsureDtedCoverageStatus GetDtedCoverageStatus(string fieldID)
		{
			return fields[fieldID].GetDtedCoverageStatus();
		}

		public int GetDtedCoveragePercentage(string fieldID)
		{
			return fields[fieldID].GetDtedCoveragePercentage();
		}

		public EnsureCoverageStatus GetMaptileProviderCoverageStatus(string fieldID)
		{
			return fields[fieldID].GetMapCoverageStatus();
		}

		public int GetMaptileProviderCoveragePercentage(string fieldID)
		{
			return fields[fieldID].GetMapCoveragePercentage();
		}

		/// <summary>
		/// Reads through the Fields snapshot and returns null when the ID is absent.
		/// </summary>
		public AreaDefinition GetField(string fieldID)
		{
			AreaDefinition field = null;

			Fields.TryGetValue(fieldID, out field);

			return field;
		}

		/// <summary>
		/// When the field has a PreviousName and a folder named after it still exists, moves each
		/// flight subfolder's files into the same-named subfolder under newFieldDir, deleting each
		/// source file after its copy. A flight folder is deleted only when all its files were
		/// copied, and the old field folder only when all its flight folders were. A file whose
		/// source stream is null stays where it is, and any exception stops the move part way and
		/// is logged.
		/// </summary>
		private void checkForRenamedField(INativeDrive driveToUse, string mainPath, string newFieldDir, AreaDefinition field)
		{
			//figure out if the field is renamed and move/combine files if so
			try
			{
				if (!string.IsNullOrEmpty(field.PreviousName))
				{
					//if the "previous" name exists as a directory then let's move folders and file into new folder structure
					string oldFieldLocation = mainPath + field.GetFileSystemSafeName(field.PreviousName) + "_" + field.ID;

					if (driveToUse.DirectoryExists(oldFieldLocation))
					{
						Logger.Instance.LogMessage("** Field was renamed from: " + field.PreviousName + "  TO  " + field.Name);
						Logger.Instance.LogMessage("** Copying the old field contents into the new field directory.");
						Logger.Instance.LogMessage("** Copying everything from: " + oldFieldLocation + "  TO  " + newFieldDir);
						var flightDirectories = driveToUse.EnumerateDirectories(oldFieldLocation);
						// Counted before the loop so the totals can be compared with the number
						// actually moved afterwards.
						int totalLandings = flightDirectories.Count();
						int landingsMigrated = 0;
						foreach (string f in flightDirectories)
						{
							var flightToken = Path.GetFileName(f);
							var files = driveToUse.EnumerateFiles(f);
							int totalFiles = files.Count();
							int filesMigrated = 0;
							foreach (string file in files)
							{
								var fileToken = Path.GetFileName(file);
								string landingPath = Path.Combine(newFieldDir, flightToken);
								string newFileLocation = Path.Combine(landingPath, fileToken);
								Logger.Instance.LogMessage("** Copying file: " + file + "   TO   " + newFileLocation);
								// Created for every file; the calls after the first find the
								// folder already present.
								driveToUse.CreateDirectory (landingPath);
								using (Stream src = driveToUse.OpenFile(file, EnumFileMode.Open))
								{
									if (src == null)
										continue;
									
									using (Stream dest = driveToUse.OpenFile(newFileLocation, EnumFileMode.Create))
									{
										src.CopyTo(dest);
										filesMigrated++;
									}
								}
								driveToUse.DeleteFile (file);
							}
							// Only a fully moved flight folder counts toward the old field
							// folder's removal.
							if (filesMigrated == totalFiles)
							{
								landingsMigrated++;//just count this one as migrated too
								driveToUse.DeleteDirectory(f);
							}
						}
						if (landingsMigrated == totalLandings)
						{
							//remove the old field folder by itself
							driveToUse.DeleteDirectory(oldFieldLocation);
						}
					}
				}
			}
			catch(Exception e){
				Logger.Instance.LogMessage ("** Exception trying to copy contents of renamed field to new field folder! **");
				Logger.Instance.LogException (e);
			}
		}
			
		/// <summary>
		/// Makes sure the quantix directory exists, then for each field creates its folder, moves
		/// contents over from a renamed field, and overwrites field.json with the field's JSON. A
		/// single try surrounds the loop, so an exception skips the remaining fields and is only
		/// logged.
		/// </summary>
		private void ExportFieldsToNativeStorage()
		{
			try
			{
				INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);

				if (driveToUse != null)
				{
					string mainPath = boomFileSystem.GetQuantixDirectory(driveToUse);
					driveToUse.CreateDirectory(mainPath);

					// ToArray takes a snapshot so fields added by other threads during the loop do
					// not affect it.
					foreach (AreaDefinition field in fields.Values.ToArray())
					{
						string fieldJsonString = JsonConvert.SerializeObject(field);

						var folderName = field.FileSystemSafeName + "_" + field.ID;

						var folderPath = mainPath + folderName;

						driveToUse.CreateDirectory(folderPath);

						// Runs after the new folder exists, because the files are moved into it.
						checkForRenamedField (driveToUse, mainPath, folderPath, field);
						    
						using (var fieldString = new MemoryStream(Encoding.GetEncoding("UTF-8").GetBytes(fieldJsonString)))
						{
							using (var outStream = driveToUse.OpenFile(folderPath + "/field.json", EnumFileMode.Create))
							{
								fieldString.CopyTo(outStream);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.LogException(e);
			}
		}

		/// <summary>
		/// Reads field.json from each subfolder of the quantix directory and adopts only fields
		/// whose ID is not already loaded, so a stored document always wins over a drive copy with
		/// the same ID. Each adopted field is renamed if its name clashes, saved as a document and
		/// checked for coverage, whatever the run state.
		/// </summary>
		private void ImportFieldsFromNativeStorage()
		{
			try
			{
				INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);

				string mainPath = boomFileSystem.GetQuantixDirectory(driveToUse);

				if (!driveToUse.DirectoryExists(mainPath))
				{
					return;
				}

				IEnumerable<string> folders = driveToUse.EnumerateDirectories(mainPath);

				foreach (string folder in folders)
				{
					Logger.Instance.LogMessage("Checking " + folder);
					string fieldJsonLocation = folder + "/field.json";
					if (driveToUse.FileExists(fieldJsonLocation))
					{
						using (Stream fieldStream = driveToUse.OpenFile(fieldJsonLocation, EnumFileMode.Open))
						{
							if (fieldStream == null)
								continue;// we have a field.json, but we can't open it
							
							using (var reader = new StreamReader(fieldStream))//read it 
							{
								var fromField = AreaDefinition.FromJson(reader.ReadToEnd());

								if (!fields.ContainsKey(fromField.ID))
								{
									if (FieldListContainsName(fromField.Name)) {
										// Unlike the document load, the clash is resolved from the
										// field's own name, e.g. "North" becomes "North1" if that
										// is free.
										fromField.Name = GenerateFieldName (fromField.Name);
									}
									fields.TryAdd(fromField.ID, fromField);
									// SaveAreaOfInterest also re-exports all fields, so each
									// imported field triggers a full rewrite of the field.json
									// files.
									SaveAreaOfInterest(fromField);
									EnsureDtedAndMaptileProviderCoverage(fromField.ID);
								}
							}
						}
					}
				}

			}
			catch (Exception e)
			{
				Logger.Instance.LogException(e);
			}
		}

		/// <summary>
		/// Removes files older than 30 days from the temp folder under the quantix directory.
		/// </summary>
		private void CleanTempNativeStorage()
		{
			INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);
			string quantixDir = boomFileSystem.GetQuantixDirectory(driveToUse);

			string tempDir = quantixDir+"temp";

			CleanDirectory(tempDir, 30);
		}

		/// <summary>
		/// Deletes files in the directory whose creation age in whole days exceeds age, or every
		/// file when age is zero or negative, and returns the total bytes deleted. An empty path
		/// returns 0 at once. The days are truncated, so with age 30 a file created 30.9 days ago
		/// counts as 30 and is kept, while one 31.2 days old is deleted. A file whose info lookup
		/// does not yield exactly one entry is skipped, and exceptions are logged with the bytes
		/// counted so far still returned.
		/// </summary>
		private long CleanDirectory(string directory, int age)
		{
			if (directory == "")
			{
				return 0;
			}

			long deleted = 0;

			try
			{
				DateTime now = DateTime.Now;

				INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);
				if (driveToUse.DirectoryExists(directory))
				{
					IEnumerable<string> files = driveToUse.EnumerateFiles(directory);
					int filesChecked = files.Count();
					int filesDeleted = 0;

					foreach (string file in files)
					{
						
						List<string> filesToDelete = new List<string>();
						var mixPath = Path.Combine(directory, file);
						var filePath = driveToUse.GetSystemPath(mixPath);

						filesToDelete.Add(filePath);
						// Info is looked up one file at a time by wrapping the single system path
						// in a list.
						IEnumerable<IFileInfo> fileInfos = driveToUse.EnumerateFileInfos(filesToDelete);

						if(fileInfos.Count() == 1)
						{
							foreach (IFileInfo fileInfo in fileInfos)
							{
								if ((int)(now - fileInfo.Created).TotalDays > age || age <= 0) 
								{
									Logger.Instance.LogMessage("FieldManager Temp File Delete (older > " + age + " days): " + file);
									deleted += fileInfo.Length;
									driveToUse.DeleteFile(file);
									filesDeleted++;
								}
							}
						}
					}
					Logger.Instance.LogMessage("FieldManager Temp Files Checked: " + filesChecked + "  Deleted: " + filesDeleted + "  Bytes Deleted: " + deleted);
				}
				else
				{
					Logger.Instance.LogMessage("FieldManager quantix/temp Folder DOES NOT EXIST: could not clean temp folder");
				}
			}

			catch (Exception e)
			{
				Logger.Instance.LogException(e);
			}
			return deleted;
		}

		/// <summary>
		/// Writes the JSON as UTF-8 bytes to a new file; returns true only when a drive and a
		/// stream were both obtained, and false otherwise or after a logged exception.
		/// </summary>
		public bool CreateFlightPlanFile(string fpFilePath, string flightPlanJson)
		{
			try
			{
				INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);

				if (driveToUse != null)
				{
					using (Stream stream = driveToUse.CreateFile(fpFilePath))
					{
						if (stream != null)
						{
							byte[] contentsAsBytes = Encoding.UTF8.GetBytes(flightPlanJson);
							stream.Write(contentsAsBytes, 0, contentsAsBytes.Length);
							return true;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.LogMessage("CreateFlightPlanFile error.  Path is: " + fpFilePath);
				Logger.Instance.LogException(e);
			}
			return false;
		}

		/// <summary>
		/// Rewinds the memory stream before copying, so a stream that was just written can be
		/// passed in as is; the stream is not disposed here and stays with the caller.
		/// </summary>
		public bool CreateDtedFile(string dtedFilePath, MemoryStream dtedStream)
		{
			INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);
			try				
			{
				if (driveToUse != null)
				{
					using (Stream stream = driveToUse.CreateFile(dtedFilePath))
					{
						if (stream != null)
						{
							dtedStream.Seek(0, SeekOrigin.Begin);
							dtedStream.CopyTo(stream);
							return true;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.LogMessage("CreateDtedFile error.  Path is: " + dtedFilePath);
				Logger.Instance.LogException(e);
			}
			return false;
		}

		/// <summary>
		/// Looks in the field's mission folder for its last flight (GetMissionDirectory with no
		/// date, which also creates the folder), and returns true only when the file exists and its
		/// length equals expectedSize exactly; every other outcome is logged and returns false.
		/// </summary>
		public bool FileExistsAndMatchesSizeInLocalStorage(string fileName, string fieldId, long expectedSize)
		{
			bool exists = false;
			INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);

			if (driveToUse != null)
			{
				string fullPath = GetMissionDirectory(fieldId);
				if (driveToUse.DirectoryExists(fullPath))
				{
					string complete = fullPath + fileName;
					if (driveToUse.FileExists(complete))
					{
						try
						{
							Logger.Instance.LogMessage("FieldManager File does exist: " + complete);
							List<string> filesToDelete = new List<string>();
							var FilePath = driveToUse.GetSystemPath(complete);

							filesToDelete.Add(FilePath);
							IEnumerable<IFileInfo> fileInfos = driveToUse.EnumerateFileInfos(filesToDelete);

							if (fileInfos.Count() == 1)
							{
								foreach (IFileInfo fileInfo in fileInfos)
								{
									if (fileInfo.Length == expectedSize)
									{
										exists = true;
										Logger.Instance.LogMessage("FieldManager File exists and matches size: " + expectedSize);
									}
									else
									{
										Logger.Instance.LogMessage("FieldManager File exists but does not match size (On disk size: " + fileInfo.Length + ")  (Expected size:  " + expectedSize + ")");
									}
								}
							}
							else
							{
								Logger.Instance.LogMessage("FieldManager FileInfo data (size) not available for file at: " + FilePath);
							}
						}
						catch (Exception e) {
							Logger.Instance.LogMessage("FieldManager Validating file size exception: " + e);
						}
					}
					else
					{
						Logger.Instance.LogMessage("FieldManager File does not exist: " + complete);
					}
				}
			}

			return exists;
		}


		/// <summary>
		/// Creates the file in the field's mission folder, creating the folder first if needed, and
		/// returns the open stream for the caller to write and dispose; it returns null when no
		/// drive is available.
		/// </summary>
		public Stream GetQuickLookFileForLocalStorage(
			string fileName,
			string fieldId)
		{
			Logger.Instance.LogMessage("FieldManager.GetQuickLookFileNameForLocalStorage() " + fileName);
			INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);
			if (driveToUse == null)
			{
				Logger.Instance.LogMessage("*** Saving quicklook to storage");
				Logger.Instance.LogMessage("FieldManager Could not find drive to save images to.");
				return null;
			}
			string fullPath = GetMissionDirectory(fieldId);

			if (!driveToUse.DirectoryExists(fullPath))
			{
				Logger.Instance.LogMessage(string.Format("*** Creating on {0} drive.", fullPath));
				driveToUse.CreateDirectory(fullPath);
			}

			Logger.Instance.LogMessage("*** Path to save quick look: " + fullPath + fileName);

			return driveToUse.CreateFile(fullPath + fileName);
		}

		/// <summary>
		/// Writes the bytes to a new file in the field's mission folder, creating the folder if
		/// needed; only the missing drive returns false, and I/O exceptions propagate to the
		/// caller.
		/// </summary>
		public bool SaveQuickLookToLocalStorage(
			  string fileName,
			  string fieldId,
			  byte[] contents)
		{
			Logger.Instance.LogMessage("FieldManager.SaveQuickLookToLocalStorage()");
			bool success = false;

			INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);

			if (driveToUse == null)
			{
				Logger.Instance.LogMessage("FieldManager Could not find drive to save images to.");
				return false;
			}

			string fullPath = GetMissionDirectory(fieldId);
						
			Logger.Instance.LogMessage("*** Saving quicklook to storage");

			if (!driveToUse.DirectoryExists(fullPath))
			{
				Logger.Instance.LogMessage(string.Format("*** Creating on {0} drive.", fullPath));
				driveToUse.CreateDirectory(fullPath);
			}

			Logger.Instance.LogMessage("*** Path to save quick look: " + fullPath + fileName);

			using (Stream fileStream = driveToUse.CreateFile(fullPath + fileName))
			{
				Logger.Instance.LogMessage("*** Writing quick look to drive.");
				fileStream.Write(contents, 0, contents.Length);
				Logger.Instance.LogMessage("Saved " + fileName);
				success = true;
			}

			return success;
		}

		/// <summary>
		/// Lists the field's flight folders that hold a full quicklook set and turns each folder
		/// name into the display format, e.g. a 14-digit folder stamp becomes "yyyy-MM-dd hh:mm tt"
		/// text. A folder name that is not in the 14-digit form makes ParseExact throw
		/// FormatException. It returns null for no drive, a drive that is not ready, or no
		/// subfolders, and an empty array when subfolders exist but none qualify.
		/// </summary>
		public string[] GetQuickLookHistory(string fieldId)
		{
			var storageManager = this.storageManager.NativeFileSystem;
			INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);
			if (driveToUse == null)
			{
				Logger.Instance.LogMessage("FieldManager Could not find drive to look for Field Flight History.");
				return null;
			}

			string rootDir = driveToUse.Name.Contains("C:\\") ? "" : "";

			string dir = GetFieldDirectory(driveToUse, fieldId);

			if (driveToUse.Ready)
			{
				var allDirectories = driveToUse.EnumerateDirectories(dir);
				if (allDirectories != null && allDirectories.Count() > 0)
				{
					Logger.Instance.LogMessage("Found for " + fieldId + allDirectories.Count());
					List<String> allQuickLookDateDirectories = new List<string>();
					foreach (string directoryPath in allDirectories.ToList())
					{
						if (DirectoryHasQuicklooks(driveToUse, directoryPath))
						{
							char deliminator = '/';
							// The folder name is taken after the last '/', so this depends on the
							// drive returning forward-slash paths.
							int deliminatorLocation = directoryPath.LastIndexOf(deliminator);

							string justDateDirectoryName = directoryPath.Substring(deliminatorLocation + 1);
							allQuickLookDateDirectories.Add(DateTime.ParseExact(justDateDirectoryName, QUANTIX_MISSION_DIRECTORY_DATE_DISPLAY, null).ToString(QUANTIX_MISSION_HISTORY_DATE_DISPLAY));
						}
					}
					return allQuickLookDateDirectories.ToArray();
				}
				else
				{
					Logger.Instance.LogMessage("Directory not found for " + fieldId);
				}
			}
			return null;
		}

		/// <summary>
		/// For each flight folder matching the date, including the folders of a resumed flight,
		/// builds a six-slot array: [0] NDVI path, [1] RGB path, [2] 4corners file text, [3]
		/// "image" or "tiled", [4] and [5] the "2_" scaled NDVI and RGB paths. Paths are relative
		/// to URL_QUICKLOOK_OVERLAY_PREFIX as folder/file. Every image is cached once at full size
		/// and once subsampled by 2. It returns null when no drive is available or the drive is not
		/// ready.
		/// </summary>
		public List<string[]> GetQuickLookImages(string fieldId, string flightDate, int subSampleSize = 1)
		{
			List<string[]> pngFilesList = new List<string[]>();
			INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);
			if (driveToUse == null)
			{
				Logger.Instance.LogMessage("FieldManager Could not find drive to save images to.");
				return null;
			}

			var missionDirectory = GetMissionDirectory(fieldId, flightDate);
			string[] missionDirectories = GetFlightsWithSameManifestName(driveToUse, fieldId, flightDate);

			if (driveToUse.Ready)
			{
				foreach (var missionDir in missionDirectories)
				{
					var missionFolder = missionDir.Split('/');
					var missionFolderArrayIndex = missionFolder.Length - 1;
					var dirId = missionFolder[missionFolderArrayIndex] + "/";
					var cacheDirectoryURL = URL_QUICKLOOK_OVERLAY_PREFIX + dirId;
					var allFiles = driveToUse.EnumerateFiles(missionDir);
					var qlElementArray = new string[]{ "", "", "", "image", "", "" };

					foreach (var file in allFiles)
					{
						// The match is case-insensitive on the whole path, and because NDVI is
						// tested before RGB below, a name containing both fills the NDVI slots.
						if (file.ToLower().Contains("rgb") || file.ToLower().Contains("ndvi") || file.ToLower().Contains("4corners") || file.ToLower().Contains(".zip"))
						{
							if (file.ToLower().Contains("4corners"))
							{
								using (Stream fileStream = driveToUse.OpenFile(file, EnumFileMode.Open))
								{
									using (var memoryStream = new MemoryStream())
									{
										fileStream.CopyTo(memoryStream);
										fileStream.Dispose();

										memoryStream.Position = 0;
										byte[] b = new byte[memoryStream.Length];
										memoryStream.Read(b, 0, b.Length);
										// The 4corners file is read whole and stored as UTF-8 text
										// rather than as a path.
										qlElementArray[2] = Encoding.UTF8.GetString(b, 0, b.Length);
									}
								}
							}
							else
							{
								string filePortion = Path.GetFileName(file);
								string scaledDownFile = "2_" + filePortion;
								string writeToPath = cacheDirectoryURL + filePortion;
								string writeToScaledQLPath = cacheDirectoryURL + scaledDownFile;

								try
								{
									// Each cache path is written to the meta list before its copy,
									// so CleanCache can remove it even if the copy fails part way;
									// an existing cache file is never copied again.
									if (!storageManager.FileExists(writeToPath))
									{
										WriteFileInfoToCacheMeta(writeToPath);
										CopyQuicklookToIsolatedAppStorage(driveToUse, file, writeToPath);
									}

									if (!storageManager.FileExists(writeToScaledQLPath))
									{
										WriteFileInfoToCacheMeta(writeToScaledQLPath);
										// A zip with the "2_" name also takes the unzip branch,
										// but entries already on disk are skipped, so the second
										// extraction writes nothing new.
										CopyQuicklookToIsolatedAppStorage(driveToUse, file, writeToScaledQLPath, 2);
									}
								}
								catch (Exception ex)
								{
									Logger.Instance.LogException(ex);
								}
			 
								if (file.ToLower().Contains("ndvi"))
								{
									qlElementArray[0] = dirId + filePortion;
									qlElementArray[4] = dirId + scaledDownFile;
								}
								else if (file.ToLower().Contains("rgb"))
								{
									qlElementArray[1] = dirId + filePortion;
									qlElementArray[5] = dirId + scaledDownFile;
								}
								else if (file.ToLower().Contains(".zip"))
								{
									// A zip means tiled quicklooks: the slots then name the tile
									// folders inside the flight's cache folder instead of single
									// images.
									qlElementArray[0] = dirId + "ndvitiles";
									qlElementArray[1] = dirId + "rgbtiles";
									qlElementArray[3] = "tiled";
								}
 
							}
							GC.Collect();
						}
					}

					pngFilesList.Add(qlElementArray);
				}

				return pngFilesList;
			}

			return null;
		}

		/// <summary>
		/// Appends one cache path per line to the quicklook meta list that CleanCache reads.
		/// </summary>
		private void WriteFileInfoToCacheMeta(string fileInfo)
		{
			using (var fs = storageManager.OpenFile(URL_QUICKLOOK_OVERLAY_PREFIX + "cache_meta.txt", IsolatedFileMode.Append))
			{
				using (var sw = new StreamWriter(fs))
				{
					sw.BaseStream.Seek(0, SeekOrigin.End);
					sw.WriteLine(fileInfo);
				}
			}
		}

		/// <summary>
		/// Reads the meta list for the chosen cache (anything other than QuickLook selects the zoom
		/// cache), deletes each listed file and records its distinct parent folders, then deletes
		/// those folders. For the zoom cache it first deletes each folder's img_cache.json. Finally
		/// it removes the meta list and recreates the prefix folder. A failure on one listed file
		/// is logged and the loop continues, while any other failure ends the clean early.
		/// </summary>
		public void CleanCache(CacheType type)
		{
			string url_prefix = URL_QUICKLOOKZOOM_OVERLAY_PREFIX;
			if (type == CacheType.QuickLook)
			{
				url_prefix = URL_QUICKLOOK_OVERLAY_PREFIX;
			}
			List<string> directoriesToDelete = new List<string>();
			try
			{
				if (storageManager.FileExists(url_prefix + "cache_meta.txt"))
				{
					var cacheMetaFile = storageManager.OpenFile(url_prefix + "cache_meta.txt", IsolatedFileMode.Open);
					if (cacheMetaFile != null)
					{
						StreamReader sr = new StreamReader(cacheMetaFile);
						string line = sr.ReadLine();
						while (line != null)
						{
							try
							{
								storageManager.DeleteFile(line);

								var dir = Path.GetDirectoryName(line);
								if (!directoriesToDelete.Contains(dir))
								{
									directoriesToDelete.Add(dir);
								}
							}
							catch (Exception ex)
							{
								Logger.Instance.LogException(ex);
							}

							line = sr.ReadLine();
						}

						foreach (var dir in directoriesToDelete)
						{
							if (type == CacheType.QuickLookZoom)
							{
								storageManager.DeleteFile(dir + "/img_cache.json");
							}

							storageManager.DeleteDirectory(dir);
						}

						// The meta stream is closed before the meta file itself is deleted.
						cacheMetaFile.Dispose();
						storageManager.DeleteFile(url_prefix + "cache_meta.txt");
					}
				}

				storageManager.CreateDirectory(url_prefix);
			}
			catch (Exception ex)
			{
				Logger.Instance.LogException(ex);
			}

		}

		/// <summary>
		/// Copies the drive file into storage as newFileName plus ".tmp", then from that temp file
		/// to the final name, applying the NDVI color map when colorMap is set and an
		/// ImageManipulator exists. If the final file already exists after the first copy, it
		/// returns true without the second copy. The folder is the part up to the last '/', e.g.
		/// "/a/b/c.png" gives "/a/b/". Exceptions are logged and return false.
		/// </summary>
		private bool CopyImageFromSDCardToIsolatedAppStorage(INativeDrive sdDrive, string originalFilename, string newFileName, bool colorMap = false)
		{
			var lastIndexOf = newFileName.LastIndexOf("/") + 1;
			var newDirectory = newFileName.Substring(0, lastIndexOf);

			try
			{
				storageManager.CreateDirectory(newDirectory);
				string tempFile = newFileName + ".tmp";
				using (Stream inFile = sdDrive.OpenFile(originalFilename, EnumFileMode.Open))
				{
					using (Stream tmpFile = storageManager.OpenFile(tempFile, IsolatedFileMode.Create))
					{
						inFile.CopyTo(tmpFile);
						tmpFile.Flush();
						GC.Collect();
					}
				}

				if (storageManager.FileExists(newFileName))
				{
					return true;
				}

				using (Stream inFile = storageManager.OpenFile(tempFile, IsolatedFileMode.Open))
				{
					using (Stream outFile = storageManager.OpenFile(newFileName, IsolatedFileMode.Create))
					{
						if (outFile != null && inFile != null)
						{
							Logger.Instance.LogMessage("Copying " + originalFilename + " to " + newFileName);
							if (colorMap && ImageManipulator != null)
							{
								ImageManipulator.ApplyColorMap(inFile, outFile, ColorMapType.NDVI);
							}
							else
							{
								inFile.CopyTo(outFile);
							}
							outFile.Flush();
							GC.Collect();
						}
					}
				}

				storageManager.DeleteFile(tempFile);
				GC.Collect();
				return true;
			}
			catch (Exception ex)
			{
				Logger.Instance.LogException(ex);
			}
			return false;
		}

		/// <summary>
		/// Creates the target folder, then copies the file into storage: a .zip name is copied raw,
		/// rewound and extracted into the same folder; otherwise the image is scaled by
		/// subSampleSize when an ImageManipulator is set, or copied raw. It returns false when
		/// either stream is null, and exceptions go to the caller.
		/// </summary>
		private bool CopyQuicklookToIsolatedAppStorage(INativeDrive drive, string originalFilename, string newFileFullPath, int subSampleSize = 1)
		{
			var lastIndexOf = newFileFullPath.LastIndexOf("/") + 1;
			var newDirectory = newFileFullPath.Substring(0, lastIndexOf);
			storageManager.CreateDirectory(newDirectory);

			using (Stream inFile = drive.OpenFile(originalFilename, EnumFileMode.Open))
			{
				using (Stream outFile = storageManager.OpenFile(newFileFullPath, IsolatedFileMode.Create))
				{
					if (outFile != null && inFile != null)
					{
						Logger.Instance.LogMessage("Copying " + originalFilename + " to " + newFileFullPath);
						if (newFileFullPath.ToLower().Contains(".zip"))
						{
							inFile.CopyTo(outFile);
							Logger.Instance.LogMessage("Unzipping QuickLook: " + newFileFullPath);
							outFile.Seek(0, SeekOrigin.Begin);
							UnzipQuickLookZipFile(outFile, newDirectory);
						}
						else if (ImageManipulator != null)
						{
							ImageManipulator.ScaleDownImageResolution(inFile, outFile, subSampleSize);
						}
						else
						{
							inFile.CopyTo(outFile);
						}
						outFile.Flush();
						GC.Collect();
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Loads the flight history for the field and date, picks one image by number or by
		/// coordinate, and caches it in the zoom cache as a PNG named after the image file. The
		/// image's CachedImagePath is set relative to URL_QUICKLOOKZOOM_OVERLAY_PREFIX. It returns
		/// null when there is no history, no matching image, no drive or a drive that is not ready.
		/// </summary>
		public ImageMetadata GetQuickLookZoomImage(AreaDefinition field, string flightDate, ImageMetaDataParams imageMetadataParams, string imageType)
		{
			VehicleFlightHistory flightHistory = boomFileSystem.GetFlightHistory(field, Convert.ToDateTime(flightDate).ToString(QUANTIX_MISSION_DIRECTORY_DATE_DISPLAY));

			if (flightHistory == null)
				return null;

			// Blocks the calling thread with no timeout until the history stops loading its
			// images.
			SpinWait.SpinUntil(() => !flightHistory.LoadingImages);

			ImageMetadata imageMetaData = null;

			if (imageMetadataParams.IsUsingImageNumber())
			{
				imageMetaData = flightHistory.GetImageByImageNumber(imageMetadataParams.ImageNumber, imageType);
			}
			else
			{
				imageMetaData = flightHistory.GetImageByCoordinate(imageMetadataParams.Coordinate, imageType);
			}

			if (imageMetaData != null)
			{
				boomFileSystem.UpdateFlightHistory(flightHistory);
				INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);
				INativeDrive sdCardDrive = boomFileSystem.GetSDDrive();

				if (driveToUse == null)
				{
					Logger.Instance.LogMessage("FieldManager Could not find drive to save images to.");
					return null;
				}
				string delimiter = boomFileSystem.GetFileDelimiter(driveToUse).ToString();
				string missionDirectory = GetMissionDirectory(field.ID, flightDate);
				string[] missionDirectories = GetFlightsWithSameManifestName(driveToUse, field.ID, flightDate);

				if (driveToUse.Ready)
				{
					var dirId = Convert.ToDateTime(flightDate).ToString(QUANTIX_MISSION_DIRECTORY_DATE_DISPLAY) + "/";
					var cacheDirectoryURL = URL_QUICKLOOKZOOM_OVERLAY_PREFIX + dirId;
					var originalFileName = "";
					// Scans the file name from the end: characters up to the first '.' are
					// dropped, then letters, digits, '_' and '.' are kept until any other
					// character appears. For example, "IMG_0042.jpg" yields "IMG_0042", and a path
					// such as "sub/IMG_1.jpg" stops at '/' and yields "IMG_1".
					char[] imageFilename = imageMetaData.FileName.ToCharArray();
					bool dPassed = false;
					for (var j = imageFilename.Length - 1; j >= 0; j--)
					{
						if (imageFilename[j].Equals('.') || imageFilename[j].Equals('_') || char.IsLetterOrDigit(imageFilename[j]))
						{
							if (dPassed)
							{
								originalFileName += imageFilename[j];
							}
							else if (imageFilename[j].Equals('.'))
							{
								dPassed = true;
							}
						}
						else
						{
							break;
						}
					}
					char[] flippedCharString = originalFileName.ToCharArray();
					// The characters were gathered back to front, so they are reversed to restore
					// the name's order.
					Array.Reverse(flippedCharString);
					string shorterFileName = new string(flippedCharString);//Removed the '.jpg' because it was causing double exentions .jpg.png
					shorterFileName = shorterFileName + ".png";
					var writeToPath = cacheDirectoryURL + shorterFileName;

					try
					{
						if (!storageManager.FileExists(writeToPath))
						{
							// Logged in the zoom meta list before the copy so CleanCache will
							// remove it whatever the outcome of the copy.
							using (var fs = storageManager.OpenFile(URL_QUICKLOOKZOOM_OVERLAY_PREFIX + "cache_meta.txt", IsolatedFileMode.Append))
							{
								using (var sw = new StreamWriter(fs))
								{
									sw.BaseStream.Seek(0, SeekOrigin.End);
									sw.WriteLine(writeToPath);
								}
							}
							// The source is read from the SD drive, not from driveToUse, under the
							// flight's Images folder, and the color map is applied only for the
							// "NDVI" image type.
							CopyImageFromSDCardToIsolatedAppStorage(sdCardDrive, flightHistory.FlightDirectory + "/Images/" + imageMetaData.FileName, writeToPath, imageType == "NDVI");
						}
					}
					catch (Exception ex)
					{
						Logger.Instance.LogException(ex);
					}

					// Set even when the copy failed, because that helper reports failure only
					// through its return value.
					imageMetaData.CachedImagePath = dirId + shorterFileName;;
					return imageMetaData;
				}
			}
			return null;
		}

		/// <summary>
		/// Extracts each entry under destDirectory: entries rejected by IsRelativeEntryPath are
		/// skipped, entries with an empty Name are folders and are created, and files are written
		/// only when not already present. An error on one entry is logged and extraction continues.
		/// Disposing the ZipArchive also disposes zipFile.
		/// </summary>
		private bool UnzipQuickLookZipFile(Stream zipFile, string destDirectory)
		{
			using (var archive = new System.IO.Compression.ZipArchive(zipFile))
			{
				double currentZipIndexFile = 0.0,
				totalEntries = archive.Entries.Count;

				foreach (var entry in archive.Entries)
				{
					try
					{
						if (!IsRelativeEntryPath(entry.FullName))
						{
							Logger.Instance.LogMessage("Skipping QuickLook zip entry outside destination: " + entry.FullName);
							continue;
						}
						string zipFullPath = Path.Combine(destDirectory, entry.FullName);
						if (string.IsNullOrEmpty(entry.Name))
						{
							if (!storageManager.DirectoryExists(zipFullPath))
							{
								storageManager.CreateDirectory(zipFullPath);
							}
						}
						else
						{
							string newFilePath = Path.Combine(destDirectory, entry.FullName);
							if (!storageManager.FileExists(newFilePath))
							{
								using (var outFile= storageManager.CreateFile(newFilePath))
								{
									using (var zipInFile = entry.Open())
									{
										zipInFile.CopyTo(outFile);
									}
								}
							}
						}
						currentZipIndexFile++;
					}
					catch (Exception e)
					{
						Logger.Instance.LogMessage("Error unzipping QuickLook: " + e.Message);
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Accepts only names that Path.Combine will place beneath the destination: an empty name,
		/// a leading '/' or '\', any ':' or any ".." segment is rejected. For example,
		/// "tiles/1/2.png" passes, while "../x", "a/../b" and "C:/x" do not.
		/// </summary>
		private static bool IsRelativeEntryPath(string entryName)
		{
			if (string.IsNullOrEmpty(entryName) || entryName.StartsWith("/") || entryName.StartsWith("\\") || entryName.Contains(":"))
			{
				return false;
			}
			foreach (var part in entryName.Split('/', '\\'))
			{
				if (part == "..")
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// True when the folder has a 4corners file and either both an RGB and an NDVI image or a
		/// zip. The else-if chain gives each file one flag, checked in the order NDVI, RGB,
		/// 4corners, zip, and &amp;&amp; binds tighter than ||, so the test reads ((rgb &amp;&amp;
		/// ndvi) || zip) &amp;&amp; 4corners.
		/// </summary>
		private bool DirectoryHasQuicklooks(INativeDrive drive, string path)
		{
			var allFilesIncluded = new[] { false, false, false, false};
			var allFiles = drive.EnumerateFiles(path);
			foreach (var file in allFiles)
			{
				if (file.ToLower().Contains("ndvi"))
				{
					allFilesIncluded[1] = true;
				}
				else if (file.ToLower().Contains("rgb"))
				{
					allFilesIncluded[0] = true;
				}
				else if (file.ToLower().Contains("4corners"))
				{
					allFilesIncluded[2] = true;
				}
				else if (file.ToLower().Contains(".zip"))
				{
					allFilesIncluded[3] = true;
				}
			}
			return (allFilesIncluded[0] && allFilesIncluded[1] || allFilesIncluded[3]) && allFilesIncluded[2];
		}


		/// <summary>
		/// Turns the date into the 14-digit stamp, swaps in the original stamp when the flight was
		/// resumed, then gathers every field subfolder whose path contains the stamp or that holds
		/// an FP_ json file containing it. A resumed flight's later folders are therefore grouped
		/// with its first one.
		/// </summary>
		private string[] GetFlightsWithSameManifestName(INativeDrive drive, string fieldId, string flightDate)
		{
			var dirs = new List<string>();
			string formatTimestamp = Convert.ToDateTime(flightDate).ToString(QUANTIX_MISSION_DIRECTORY_DATE_DISPLAY);
			//the flight date could be from a resumed flight, which means that there's a FLIGHTPLAN file that has a different 
			//(actually original) timestamp--we can use that to match everything up (it's also the flight folder that has the same name)
			string resumedFlightFormattedDate = GetResumedFlightFormattedDate(drive, fieldId, formatTimestamp);
			if (!string.IsNullOrEmpty(resumedFlightFormattedDate) ) {
				formatTimestamp = resumedFlightFormattedDate;//this will change the token used for flight folder matching
			}
			var fieldDirectory = GetFieldDirectory(drive, fieldId);
			var allDirectories = drive.EnumerateDirectories(fieldDirectory);
			foreach (var directory in allDirectories)
			{
				if (directory.Contains(formatTimestamp))
				{
					dirs.Add(directory);
				}
				else
				{
					var allFiles = drive.EnumerateFiles(directory);
					foreach (var file in allFiles)
					{
						if (file.Contains("FP_") && file.Contains(formatTimestamp) && file.Contains("json"))
						{
							dirs.Add(directory);
						}
					}
				}
			}
			return dirs.ToArray();
		}

		/// <summary>
		/// Looks only at the first subfolder whose path contains the stamp: for each FP_ json file
		/// there, it takes the 14 characters after the last '_' in the path. For example, with
		/// stamp T and a file "FP_x_U.json" where U differs from T, it returns U. A later file
		/// overrides an earlier one, fewer than 14 characters after the '_' throws
		/// ArgumentOutOfRangeException, and null means the flight was not resumed.
		/// </summary>
		private string GetResumedFlightFormattedDate(INativeDrive drive, string fieldId, string formattedTimeStamp) {
			string resumedDateStamp = null;
			// for a given directory containing the timestamp, open the flightplan file and see if there are multiple timestamps
			var fieldDirectory = GetFieldDirectory(drive, fieldId);
			var allDirectories = drive.EnumerateDirectories(fieldDirectory);
			foreach (var directory in allDirectories) {
				if (directory.Contains(formattedTimeStamp)) {
					var allFiles = drive.EnumerateFiles(directory);
					foreach (var file in allFiles) {
						if (file.Contains("FP_") && file.Contains("json")) {
							int lastUnderscore = file.LastIndexOf('_');
							string testFormattedTimestamp = file.Substring(lastUnderscore+1, 14);//length of formatted is 14 characters
							if (!testFormattedTimestamp.Contains(formattedTimeStamp)) {
								resumedDateStamp = testFormattedTimestamp;//in this case we have a different timestamp so this is a resumed flight
							}
						}
					}
					break;
				}
			}
			return resumedDateStamp;
		}


		/// <summary>
		/// An unknown field ID yields an empty string instead of a path.
		/// </summary>
		private string GetFieldDirectory(INativeDrive drive, string fieldID)
		{
			if (fields.ContainsKey(fieldID))
			{
				var field = fields[fieldID];
				return GetFieldDirectory(drive, field);
			}
			return "";
		}

		/// <summary>
		/// The folder is named from the safe name and the ID, the same name DeleteField and
		/// ExportFieldsToNativeStorage build, and ends with '/' so file names can be appended
		/// directly.
		/// </summary>
		private string GetFieldDirectory(INativeDrive drive, AreaDefinition field)
		{
			var folderName = field.FileSystemSafeName + "_" + field.ID;
			var folderPath = boomFileSystem.GetQuantixDirectory(drive) + folderName + "/";

			return folderPath;
		}

		/// <summary>
		/// An unknown field ID yields an empty string.
		/// </summary>
		public string GetMissionDirectory(string fieldID, string flightDate = "")
		{
			if (fields.ContainsKey(fieldID))
			{
				var field = fields[fieldID];
				return GetMissionDirectory(field, flightDate);
			}
			return "";
		}

		/// <summary>
		/// Uses flightDate when given, otherwise the field's LastFlown, formats it as the 14-digit
		/// stamp, and creates the folder if absent, so even a plain lookup has that side effect.
		/// LastFlown equal to "Never" returns "". Convert.ToDateTime parses with the current
		/// culture and throws FormatException on unparsable text.
		/// </summary>
		public string GetMissionDirectory(AreaDefinition field, string flightDate = "")
		{
			INativeDrive driveToUse = boomFileSystem.GetDrive(false, false);

			string mainPath = boomFileSystem.GetQuantixDirectory(driveToUse);
			string timestamp = "";
			if (flightDate.Length > 0)
			{
				timestamp = Convert.ToDateTime(flightDate).ToString(QUANTIX_MISSION_DIRECTORY_DATE_DISPLAY);
			}
			else
			{
				// return an empty string if we don't have a last flown
				// (it may not have been flown before);
				if (field.LastFlown == "Never") 
				{
			        return "";
			    }

				timestamp =
						Convert.ToDateTime(field.LastFlown).ToString(QUANTIX_MISSION_DIRECTORY_DATE_DISPLAY);
			}

			var fieldPath = GetFieldDirectory(driveToUse, field) + timestamp + "/";
		
			if (!driveToUse.DirectoryExists(fieldPath))
			{
				Logger.Instance.LogMessage(string.Format("*** Creating on {0} drive.", fieldPath));
				driveToUse.CreateDirectory(fieldPath);
			}

			return fieldPath;
		}

		/// <summary>
		/// Gives the same per-flight folder that GetQuickLookZoomImage writes into, so callers can
		/// locate the cached zoom images.
		/// </summary>
		public string GetFlightHistoryCacheDirectory(string flightDate)
		{
			var dirId = Convert.ToDateTime(flightDate).ToString(QUANTIX_MISSION_DIRECTORY_DATE_DISPLAY) + "/";
			return URL_QUICKLOOKZOOM_OVERLAY_PREFIX + dirId;
		}

		/// <summary>
		/// Exact, case-sensitive comparison, so "area #1" does not clash with "Area #1".
		/// </summary>
		public bool FieldListContainsName(string name)
		{
			var contains =
				fields.Values.Any(field => field.Name.Equals(name));

			return contains;
		}

		public virtual bool EnableCoverageChecking
		{
			get { return enableCoverageChecking; }
			set { enableCoverageChecking = value; }
		}

		/// <summary>
		/// On true, subscribes to both providers' coverage events and starts a long-running loop
		/// that waits 500 ms, then does a pass every 3 s until cancelled. Each pass re-requests
		/// coverage for fields not ready on both counts and, for ready fields, fills in
		/// OriginalBoundingBox when missing. On false, it cancels that loop, exports all fields to
		/// the drive and unsubscribes, so it must follow a true call.
		/// </summary>
		public override void OnRunStateChanged(bool state)
		{
			if (state)
			{
				cancellationTokenSource = new CancellationTokenSource();
				var cancellationToken = cancellationTokenSource.Token;

				maptileProviderManager.ensureCoverageUpdate += MaptileProviderManagerOnEnsureCoverageUpdate;
				DtedProvider.ensureDtedCoverageUpdate += DtedProviderOnEnsureCoverageUpdate;

				Task.Factory.StartNew(() =>
				{
					var fieldIdsAlreadyChecked = new List<string>();
					// Returns early if cancellation happens during the initial delay.
					cancellationToken.WaitHandle.WaitOne(500);

					while (!cancellationToken.IsCancellationRequested)
					{
						try
						{
							if (EnableCoverageChecking)
							{
								var allFields = fields.Values.ToList();
								foreach (var field in allFields)
								{

									if (field.GetMapCoverageStatus() != EnsureCoverageStatus.Ready || field.GetDtedCoverageStatus() != EnsureDtedCoverageStatus.Ready)
									{
										// Dropping the ID means the ready message is logged again
										// once the field becomes ready again.
										if (fieldIdsAlreadyChecked.Contains(field.ID))
										{
											fieldIdsAlreadyChecked.Remove(field.ID);
										}

										Logger.Instance.LogMessage("Checking coverage for Field " + field.Name +
											" MAP: " + field.GetMapCoverageStatus() +
											" DTED: " + field.GetDtedCoverageStatus());

										EnsureDtedAndMaptileProviderCoverage(field);
									}
									else
									{
										// Rebuilt when absent or when it does not split into three
										// groups; the format is the raw box, the box padded by
										// 1500 m and the box padded by 3000 m, each as four
										// comma-separated numbers, with the groups joined by '|'.
										if (string.IsNullOrEmpty(field.OriginalBoundingBox) ||
										 field.OriginalBoundingBox.Split('|').Length != 3)
										{
											var halfPadding = new GlobalMercator(256).PadBoundingBox(field.BoundingBox, HALF_BOUNDING_BOX_PAD_METERS);
											var fullPadding = new GlobalMercator(256).PadBoundingBox(field.BoundingBox, FULL_BOUNDING_BOX_PAD_METERS);

											var originalBoundingBox = "";
											originalBoundingBox += field.BoundingBox.Item1.ToString() + ",";
											originalBoundingBox += field.BoundingBox.Item2.ToString() + ",";
											originalBoundingBox += field.BoundingBox.Item3.ToString() + ",";
											originalBoundingBox += field.BoundingBox.Item4.ToString() + "|";

											originalBoundingBox += halfPadding.Item1.ToString() + ",";
											originalBoundingBox += halfPadding.Item2.ToString() + ",";
											originalBoundingBox += halfPadding.Item3.ToString() + ",";
											originalBoundingBox += halfPadding.Item4.ToString() + "|";

											originalBoundingBox += fullPadding.Item1.ToString() + ",";
											originalBoundingBox += fullPadding.Item2.ToString() + ",";
											originalBoundingBox += fullPadding.Item3.ToString() + ",";
											originalBoundingBox += fullPadding.Item4.ToString();


											// for mission extents
											field.OriginalBoundingBox = originalBoundingBox;
											// Saving here also re-exports every field to the
											// native drive, so the new extents reach field.json
											// too.
											SaveAreaOfInterest(field);

											Logger.Instance.LogMessage("Field DTED & Maptiles are READY -> Updated Field: " + field.Name + " OriginalBoundingBox: " + field.OriginalBoundingBox);
										}

										if (!fieldIdsAlreadyChecked.Contains(field.ID))
										{
											fieldIdsAlreadyChecked.Add(field.ID);
											Logger.Instance.LogMessage("Dted and Maptile coverage check status is READY for field: " + field.Name);
										}
									}
								}
							}
							else
							{
								Logger.Instance.LogMessage("Coverage Checking: disabled for all fields.");
							}
						}
						catch (Exception ex)
						{
							Logger.Instance.LogException(ex);
						}
						// Sleeps 3 s between passes but wakes at once when cancelled.
						cancellationToken.WaitHandle.WaitOne(3000);
					}
					Logger.Instance.LogMessage("FieldManager.EnsureCoverageTask ending.");

				}, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			}
			else
			{
				cancellationTokenSource.Cancel();
				
				ExportFieldsToNativeStorage();

				maptileProviderManager.ensureCoverageUpdate -= MaptileProviderManagerOnEnsureCoverageUpdate;
				DtedProvider.ensureDtedCoverageUpdate -= DtedProviderOnEnsureCoverageUpdate;
			}
		}

		/// <summary>
		/// Judges whether an edited copy of a field still lies within the coverage already fetched
		/// for its stored version, without requesting downloads. It proceeds only when the stored
		/// field is ready for both maps and DTED. Maptile coverage requires the edited box inside
		/// the stored original box padded by 1500 m, and DTED coverage is then asked of the
		/// provider. field_cached is true only when both checks pass, and the three box arrays are
		/// added only for a stored field that is ready.
		/// </summary>
		public JObject CheckCachedCoverageOnly(AreaDefinition field)
		{
			var response = new JObject();
			bool hasDtedCoverage = false;
			bool hasMaptileCoverage = false;

			if (field != null)
			{

				bool fieldCached = false;
				var fieldInMemory = GetField(field.ID);
				if (fieldInMemory != null)
				{
					fieldCached = fieldInMemory.GetMapCoverageStatus() == EnsureCoverageStatus.Ready &&
							fieldInMemory.GetDtedCoverageStatus() == EnsureDtedCoverageStatus.Ready;
				}

				if (fieldCached)
				{

					bool[] allCoordinatesWithinBoundaries = new[] { false, false, false, false};

					response.Add("padding", HALF_DTED_BOUNDING_BOX_PAD_METERS);
					var updatedEditedFieldCoords = field.BoundingBox;
					var originalCachedField = fieldInMemory.GetOriginalOrExistingBoundingBox();
					var halfPadding = new GlobalMercator(256).PadBoundingBox(originalCachedField, HALF_BOUNDING_BOX_PAD_METERS);

					// Item1 and Item3 of the edited box may not exceed the padded values and Item2
					// and Item4 may not fall below them; if, say, the edited Item1 lies 2000 m
					// beyond the original, it passes the 1500 m pad and the check fails.
					allCoordinatesWithinBoundaries = new[]
					{
						updatedEditedFieldCoords.Item1 <= halfPadding.Item1,
						updatedEditedFieldCoords.Item2 >= halfPadding.Item2,
						updatedEditedFieldCoords.Item3 <= halfPadding.Item3,
						updatedEditedFieldCoords.Item4 >= halfPadding.Item4
					};

					hasMaptileCoverage = (new[] { true, true, true, true }).SequenceEqual(allCoordinatesWithinBoundaries);

					if (hasMaptileCoverage)
					{
						// FullPadding is computed from the edited field, while the existing
						// coverage is looked up for the stored original box.
						var fullPadding = field.FullPadding(HALF_DTED_BOUNDING_BOX_PAD_METERS);
						hasDtedCoverage = DtedProvider.CheckExistingCoverage(originalCachedField, fullPadding);
					}

					var originalFieldJsonArray = new JArray();
					originalFieldJsonArray.Add(originalCachedField.Item1);
					originalFieldJsonArray.Add(originalCachedField.Item2);
					originalFieldJsonArray.Add(originalCachedField.Item3);
					originalFieldJsonArray.Add(originalCachedField.Item4);

					var originalFieldWithPaddingJsonArray = new JArray();
					originalFieldWithPaddingJsonArray.Add(halfPadding.Item1);
					originalFieldWithPaddingJsonArray.Add(halfPadding.Item2);
					originalFieldWithPaddingJsonArray.Add(halfPadding.Item3);
					originalFieldWithPaddingJsonArray.Add(halfPadding.Item4);

					var editedFieldJsonArray = new JArray();
					editedFieldJsonArray.Add(updatedEditedFieldCoords.Item1);
					editedFieldJsonArray.Add(updatedEditedFieldCoords.Item2);
					editedFieldJsonArray.Add(updatedEditedFieldCoords.Item3);
					editedFieldJsonArray.Add(updatedEditedFieldCoords.Item4);

					response.Add("orig_field", originalFieldJsonArray);
					response.Add("orig_field_with_padding", originalFieldWithPaddingJsonArray);
					response.Add("edited_field", editedFieldJsonArray);
				}
			}

			response.Add("has_dted_coverage", hasDtedCoverage);
			response.Add("has_maptile_coverage", hasMaptileCoverage);
			response.Add("field_cached", hasMaptileCoverage && hasDtedCoverage);

			return response;
		}

		/// <summary>
		/// Requests maptiles for each of the field's quarter boxes, skipping None, padding the two
		/// sides that face its corner by 3000 m and the other two by 1 m; for example, NorthEast
		/// gets (3000, 1, 3000, 1). Then it requests DTED for the original or existing box with
		/// 3000 m full padding. Both calls pass the current internet state to the providers.
		/// </summary>
		private void EnsureDtedAndMaptileProviderCoverage(AreaDefinition field)
		{
			//MMAP UPDATE (Primary Maptile server for application to use)-----------------
			//
			foreach (var quadrant in Enum.GetValues(typeof(BoundingBoxCorner)))
			{
				if((BoundingBoxCorner)quadrant != BoundingBoxCorner.None)
				{
					Tuple<double, double, double, double> quadrantPadding;
					switch ((BoundingBoxCorner)quadrant)
					{
						case BoundingBoxCorner.NorthEast:
							quadrantPadding = new Tuple<double, double, double, double>(
								FULL_BOUNDING_BOX_PAD_METERS, 1,
								FULL_BOUNDING_BOX_PAD_METERS, 1);
							break;
						case BoundingBoxCorner.NorthWest:
							quadrantPadding = new Tuple<double, double, double, double>(
								FULL_BOUNDING_BOX_PAD_METERS, 1,
								1, FULL_BOUNDING_BOX_PAD_METERS);
							break;
						case BoundingBoxCorner.SouthEast:
							quadrantPadding = new Tuple<double, double, double, double>(
								1, FULL_BOUNDING_BOX_PAD_METERS,
								FULL_BOUNDING_BOX_PAD_METERS, 1);
							break;
						case BoundingBoxCorner.SouthWest:
							quadrantPadding = new Tuple<double, double, double, double>(
								1, FULL_BOUNDING_BOX_PAD_METERS,
								1, FULL_BOUNDING_BOX_PAD_METERS);
							break;
						// Any corner value not listed above gets 1 m on every side.
						default:
							quadrantPadding = new Tuple<double, double, double, double>(
								1, 1,
								1, 1);
							break;
					}

					maptileProviderManager.EnsureCoverage(
						field.QuarterBoundingBox((BoundingBoxCorner)quadrant),
						quadrantPadding,
						hostDevice.HasInternetConnection);
				}
			}

			//
			// ----------------------------------------------------------------------------

			//DTED CHECK ------------------------------------------------------------------
			//

			var boundingBox = field.GetOriginalOrExistingBoundingBox();
			var updatedPadding = field.FullPadding(FULL_DTED_BOUNDING_BOX_PAD_METERS);

			DtedProvider.EnsureCoverage(boundingBox, hostDevice.HasInternetConnection, updatedPadding);
			//
			// ----------------------------------------------------------------------------
		}

		/// <summary>
		/// Finds the field owning the reported quarter box, records that quarter's status on it,
		/// and logs every status other than Ready; updates for boxes that match no field are
		/// ignored.
		/// </summary>
		private void MaptileProviderManagerOnEnsureCoverageUpdate(IMaptileProvider provider,
			Tuple<double, double, double, double> northSouthEastWest, EnsureCoverageStatus status, IDownloadTilesEstimate downloadTilesEstimate)
		{
			AreaDefinition field = GetFieldFromBoundingBoxCorner(northSouthEastWest);
			if (field != null)
			{
				field.OnEnsureCoverageUpdate(northSouthEastWest, provider, status);

				if (status != EnsureCoverageStatus.Ready)
				{
					Logger.Instance.LogMessage("Ensure MaptileProvider coverage for " + field.Name + ": " + status);
				}
			}
		}

		/// <summary>
		/// Finds the field whose original or existing box equals the reported one and records the
		/// DTED status; exceptions are logged so they do not propagate back into the provider that
		/// raised the event.
		/// </summary>
		private void DtedProviderOnEnsureCoverageUpdate(IDtedProvider provider, Tuple<double, double, double, double> northSouthEastWest, EnsureDtedCoverageStatus status)
		{
			try
			{
				AreaDefinition field = GetFieldFromBoundingBox(northSouthEastWest);
				if (field != null)
				{
					field.DtedProviderOnEnsureCoverageUpdate(status);

					if (status != EnsureDtedCoverageStatus.Ready)
					{
						Logger.Instance.LogMessage("Ensure DTED coverage for " + field.Name + ": " + status);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.LogException(ex);
			}
		}

		/// <summary>
		/// Tuple.Equals compares the four values one by one, so only an exact match of the box the
		/// DTED request was made with is found; it returns the first such field from the Fields
		/// snapshot, or null.
		/// </summary>
		private AreaDefinition GetFieldFromBoundingBox(Tuple<double, double, double, double> northSouthEastWest)
		{
			if (northSouthEastWest == null)
				return null;

			AreaDefinition match = null;

			foreach (var field in Fields.Values)
			{
				if (northSouthEastWest.Equals(field.GetOriginalOrExistingBoundingBox()))
				{
					match = field;
					break;
				}
			}

			return match;
		}

		/// <summary>
		/// Returns the first field, in snapshot order, that reports owning the given quarter box;
		/// null input or no owner returns null.
		/// </summary>
		private AreaDefinition GetFieldFromBoundingBoxCorner(Tuple<double, double, double, double> northSouthEastWest)
		{
			if (northSouthEastWest == null)
				return null;

			AreaDefinition match = null;

			foreach (var field in Fields.Values)
			{
				if (field.ContainsBoundingBoxCorner(northSouthEastWest))
				{
					return field;
				}
			}

			return match;
		}
		
		/// <summary>
		/// Routes every document write in this class through ControllerBase.SaveDocument with the
		/// class's storage manager.
		/// </summary>
		protected bool SaveDocument(string docId, string docType, string jsonContent)
		{
			return ControllerBase.SaveDocument(storageManager, docId, docType, jsonContent, false);
		}
	}
}
