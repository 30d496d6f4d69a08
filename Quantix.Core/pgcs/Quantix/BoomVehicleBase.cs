/*
 * Handles the ground-station side of one radio-linked vehicle. Incoming radio frames from that
 * vehicle's 64-bit address are appended to a flight data recorder file and passed to a packet
 * parser, whose callbacks (heartbeat, model update, picture, mag-cal) copy key/value pairs into
 * receivedDataModel. Outgoing traffic comes from two long-running tasks that
 * OnRunStateChanged(true) starts and that share one CancellationTokenSource: a 1 s task manages
 * the radio binding and sends GCS heartbeats, and a 100 ms task computes receive rates, reports an
 * absent vehicle and turns entries in requestedDataModel into operator command packets. A
 * requested command is resent on each tick until receivedDataModel holds the same value under the
 * same key, which counts as its acknowledgement. The recorder stream is opened when a run starts,
 * can be relocated on the next recorded message after markFDRFileforMoving, and is closed when the
 * run stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using global::Kveer.XBeeApi;
using global::Kveer.XBeeApi.listeners;
using global::Kveer.XBeeApi.Models;
using global::Kveer.XBeeApi.Packet.Common;
using com.ixberel.portable;
using com.ixberel.portable.gcs;
using com.ixberel.portable.XBee;
using com.ixberel.portable.storage.native;


namespace com.ixberel.pgcs.Quantix
{
	public abstract class BoomVehicleBase : XBeeVehicleBase, IXBeePacketParserListener, IDataReceiveListener, IDisposable
	{
    /// <summary>
    /// Length of the window over which bytes and messages per second are averaged; bytesReceived
    /// and messageCountLatch are reset at the end of each window.
    /// </summary>
    protected const int RECEIVED_BYTES_SEC_INTEGRATON_INTERVAL_MS = 3000;
    /// <summary>
    /// Value of vehicle_bound_gcs_address32 that means the vehicle is bound to no GCS; it is also
    /// the initial model value, so GetBoundState starts at UNBOUND.
    /// </summary>
    private const string VEHICLE_IS_NOT_BOUND = "0000FFFF";

		/// <summary>
		/// Relative folder for recorder files; the parameterless OpenFdrFile prefixes it with "0/".
		/// </summary>
		private const string FDR_ROOT = @"quantix/temp/";

		private const int GCS_HEARBEAT_RATE_MS = 1000;
		private const int OPERATOR_COMMAND_TASK_RATE_MS = 100;
		/// <summary>
		/// A vehicle that has sent at least one message, then no heartbeat for 30 s, and is not
		/// bound to this GCS, is reported absent to the radio monitor.
		/// </summary>
		private const int VEHICLE_HEARTBEAT_TIMEOUT_MS = 30000;
		/// <summary>
		/// Retry count and starting delay passed to SendMessageToVehicle for operator commands; the
		/// heartbeat reuses the delay with a literal retry count of 3.
		/// </summary>
		private const int OPERATOR_COMMAND_RETRIES = 3;
		private const int OPERATOR_COMMAND_RETRY_START_DELAY_MS = 35;

		private const int MESSAGE_BUFFER_LENGTH = 256;

		// GCS heart beat message
		private static readonly byte[] GcsHeartbeatBytes = { 0xFE, 0xF7,
																										0x00, 0x01, // destination = QUANTIX
                                                    0x01, 0x01, 0x01  // heartbeat header
                                                    };

		/// <summary>
		/// Template for an 18-byte operator command. Each send clones it, writes the command byte
		/// at index 7 and the five arguments as little-endian 16-bit pairs at indexes 8 to 17, so
		/// the argument bytes shown here are always overwritten.
		/// </summary>
		private static readonly byte[] OperatorCommandBytes = { 0xFE, 0xF7,
																													 0x00, 0x01, // destination = QUANTIX
																													 0x01, 0x02, // cmd
																													 0x01,
																													 0x66, // opCmd
																													 0x00, 0x00, // cmdArg0
																													 0x00, 0x01, // cmdArg1
																													 0x00, 0x02, // cmdArg2
																													 0x00, 0x03, // cmdArg3
																													 0x00, 0x04 }; // cmdArg4

		private static readonly byte xBeeTransmitOptions = 0x40;

    
    private readonly IStorageManager storageManager;
    private readonly string localRadio64BitAddressString;
    private readonly IRadioManager radioManager;
    /// <summary>
    /// Looked up once by id in the constructor; the command task tells it when this vehicle goes
    /// absent.
    /// </summary>
    private readonly BoomRadioMonitor radioMonitor;
    private readonly int radioMonitorId;



    /// <summary>
    /// Bytes received from this vehicle in the current rate window; DataReceived adds to it and the
    /// command task zeroes it when a window closes.
    /// </summary>
    protected long bytesReceived;
    /// <summary>
    /// Value of messagesReceived at the start of the current window; the difference from the live
    /// count gives the messages received in the window.
    /// </summary>
    private long messageCountLatch;

		/// <summary>
		/// Holds one pending operator command and its five arguments while
		/// ConditionallySendOperatorCommand builds the packet; isBoundCall says whether this GCS
		/// must be bound to the vehicle before the packet may go out.
		/// </summary>
		public struct OpComm
		{
			public OperatorCommand command;
			public bool isBoundCall;
			public int arg0;
			public int arg1;
			public int arg2;
			public int arg3;
			public int arg4;
		};


    /// <summary>
    /// Created anew on each run start and read by both background tasks; cancelling it ends both
    /// loops.
    /// </summary>
    private volatile CancellationTokenSource cancellationTokenSource;

    /// <summary>
    /// Updated by each heartbeat from this vehicle and reset when the command task starts; absence
    /// detection measures from it.
    /// </summary>
    private DateTime lastVehicleHeartbeat;

    /// <summary>
    /// Recorder file name and its full path on the drive; moveFDRFile reuses the name in the new
    /// folder and deletes the old path.
    /// </summary>
    private string logFileName;
    private string fullLogFilePath;
    protected IXBeePacketParser packetParser;

    /// <summary>
    /// Time at which the next rate calculation is due; each calculation moves it 3000 ms past the
    /// moment it ran.
    /// </summary>
    private DateTime timeOfNextRateCalculation;

    /// <summary>
    /// Recorder output, written and relocated under a lock on the stream object; null when no drive
    /// or file could be opened, in which case nothing is recorded.
    /// </summary>
    private Stream fdrStream;
    /// <summary>
    /// Set by markFDRFileforMoving; the move itself happens on the next recorded message.
    /// </summary>
    private bool moveFDR = false;
    private string newFileDirectory = "";

    /// <summary>
    /// Origin of the millisecond timestamps written into each recorder record.
    /// </summary>
    private readonly DateTime creationTime;

    /// <summary>
    /// Maps a picture index to the full parameter set of the picture message that carried it.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> imageCorners;
    public Dictionary<string, Dictionary<string, string>> ImageCorners
    {
      get { return imageCorners; }
      set { imageCorners = value; }
    }


    protected BoomVehicleBase(int radioMonitorId, IXBeeRadio xBeeRadio,
                                XBee64BitAddress remoteAddress64, XBee16BitAddress remoteAddress16,
                                IStorageManager storageManager, IRadioManager radioManager)


      : base(xBeeRadio, remoteAddress64, remoteAddress16)                                                                                                                                                                                                 
		{
      // The data listener is registered on a background task, so frames may not reach DataReceived
      // until shortly after the constructor returns.
      Task.Factory.StartNew(xBeeRadioPassedIn =>
      {
        ((IXBeeRadio)xBeeRadioPassedIn).Device.AddDataListener(this);

      }, xBeeRadio);

      this.storageManager = storageManager;
      this.radioManager = radioManager;
      this.radioMonitorId = radioMonitorId;

      //If this doesn't return a valid BoomRadioMonitor it's a real problem that should be brought to the
      //     forefront. It'll cause a conversion exception and that's really what we want in this case.
      this.radioMonitor = (BoomRadioMonitor)this.radioManager.GetRadioMonitor(radioMonitorId);

      // Starting the heartbeat clock at construction keeps a new vehicle from looking absent at
      // once.
      this.lastVehicleHeartbeat = DateTime.UtcNow;

      // Uppercased and trimmed so that its last eight characters can be compared with the
      // vehicle's bound address in GetBoundState and the heartbeat task.
      this.localRadio64BitAddressString = xBeeRadio.Device.Get64BitAddress().ToString().ToUpper().Trim();

      this.bytesReceived = 0;

      // Fills defaults before any message arrives; GetBoundState relies on
      // vehicle_bound_gcs_address32 already being present.
      this.SetInitialReceivedDataModel();

      //Get everything going
      this.timeOfNextRateCalculation = DateTime.UtcNow + TimeSpan.FromMilliseconds(RECEIVED_BYTES_SEC_INTEGRATON_INTERVAL_MS);

      this.messageCountLatch = 0;

      this.creationTime = DateTime.UtcNow;

      this.imageCorners = new Dictionary<string, Dictionary<string, string>>();

      this.moveFDR = false;
      this.newFileDirectory = "";
    }


    /// <summary>
    /// Only frames whose sender's 64-bit address string matches this vehicle's are handled: each is
    /// recorded, handed to the parser, and its payload length is added to the rate counter.
    /// </summary>
    public virtual void DataReceived(XBeeMessage xbeeMessage)
    {

      if (xbeeMessage.RemoteDevice.Get64BitAddress().ToString().Equals(remoteXBeeDevice.Get64BitAddress().ToString()))
      {      
        this.RecordMessage(xbeeMessage);

        // Until packetParser is set, frames are still recorded and counted but not parsed, so no
        // model callbacks fire.
        if (this.packetParser != null)
          this.packetParser.ParsePacket(xbeeMessage);

        bytesReceived += xbeeMessage.Data.Length;
      }
    }

    /// <summary>
    /// Appends one record: a 4-byte little-endian timestamp, a 2-byte little-endian length, then
    /// the payload from byte 5 on. For a 20-byte payload, size is 15, the length bytes are 0F 00
    /// and the record is 6 + 15 bytes long.
    /// </summary>
    private void RecordMessage(XBeeMessage packet)
    {
      if (this.fdrStream == null)
        return;

      int size = packet.Data.Length - 5;
      // Payloads shorter than 7 bytes are only logged, not recorded.
      if (size >= 2)
      {
        // Milliseconds since construction; only the low 32 bits are kept, so 70000 ms (0x11170) is
        // written as 70 11 01 00.
        long time = (long)(DateTime.UtcNow - creationTime).TotalMilliseconds;
        byte[] timeBuffer = new byte[4];
        byte[] lenBuffer = new byte[2];

        // Convert to Little Endian because that's what the FlightDataAnalysis sw wants.
        timeBuffer[0] = (byte)(0xFF & time);
        timeBuffer[1] = (byte)((0xFF00 & time) >> 8);
        timeBuffer[2] = (byte)((0xFF0000 & time) >> 16);
        timeBuffer[3] = (byte)((0xFF000000 & time) >> 24);

        lenBuffer[0] = (byte)(0xFF & size);
        lenBuffer[1] = (byte)((0xFF00 & size) >> 8);

        try
        {
          // The lock keeps a record's three writes together and stops moveFDRFile from swapping
          // the stream in the middle of a record when several threads record at once.
          lock (fdrStream)
          {
            // A pending move is done before writing, so this record lands in the relocated file.
            if (moveFDR)
            {
              this.moveFDRFile();
            }
            fdrStream.Write(timeBuffer, 0, 4);
            fdrStream.Write(lenBuffer, 0, 2);
            fdrStream.Write(packet.Data, 5, size);
            fdrStream.Flush();
          }
        }
        catch (Exception e)
        {
          Logger.Instance.LogException(e);
          // Bytes 6 and 5 of the payload are logged as group and number to identify the message
          // that failed to record.
          Logger.Instance.LogMessage("Bad Group: " + Convert.ToInt32(packet.Data[6]) + " Number: " + Convert.ToInt32(packet.Data[5]));
        }
      }
      else
      {
        Logger.Instance.LogMessage("Bad message length: " + packet.Data.Length);
      }
    }

    /// <summary>
    /// Same record layout for data built locally, written whole with no header bytes skipped; the
    /// heartbeat handler uses it for its signal-strength sample.
    /// </summary>
    private void RecordMessage(Byte[] packet)
    {
      if (this.fdrStream == null)
        return;

      int size = packet.Length;
      if (size >= 2)
      {
        long time = (long)(DateTime.UtcNow - creationTime).TotalMilliseconds;
        byte[] timeBuffer = new byte[4];
        byte[] lenBuffer = new byte[2];

        // Convert to Little Endian because that's what the FlightDataAnalysis sw wants.
        timeBuffer[0] = (byte)(0xFF & time);
        timeBuffer[1] = (byte)((0xFF00 & time) >> 8);
        timeBuffer[2] = (byte)((0xFF0000 & time) >> 16);
        timeBuffer[3] = (byte)((0xFF000000 & time) >> 24);

        lenBuffer[0] = (byte)(0xFF & size);
        lenBuffer[1] = (byte)((0xFF00 & size) >> 8);

        try
        {
          lock (fdrStream)
          {
            if (moveFDR)
            {
              this.moveFDRFile();
            }
            fdrStream.Write(timeBuffer, 0, 4);
            fdrStream.Write(lenBuffer, 0, 2);
            fdrStream.Write(packet, 0, size);
            fdrStream.Flush();
          }
        }
        catch (Exception e)
        {
          Logger.Instance.LogException(e);
          Logger.Instance.LogMessage("Bad Group: " + Convert.ToInt32(packet[0]) + " Number: " + Convert.ToInt32(packet[1]));
        }
      }
      else
      {
        Logger.Instance.LogMessage("Bad Group: " + Convert.ToInt32(packet[0]) + " Number: " + Convert.ToInt32(packet[1]));
      }
    }

    /// <summary>
    /// Copies everything written so far into a file of the same name in newFileDirectory, swaps in
    /// the new stream and deletes the old file; it runs inside RecordMessage's lock.
    /// </summary>
    private void moveFDRFile()
    {
        INativeDrive drive = this.getFDRDrive(false, Permissions.READ);
        if (drive == null)
        {
          Logger.Instance.LogMessage("Drive not found for FDR File.");
          return;
        }

        // Captured first because OpenFdrFile overwrites fullLogFilePath with the new path.
        string oldFilePath = this.fullLogFilePath;

        Stream newFdrStream = this.OpenFdrFile(this.newFileDirectory, this.logFileName);
        if (newFdrStream != null)
        {
          this.fdrStream.Flush();
          // The stream sits at its end after appending, so it must be rewound before CopyTo;
          // otherwise nothing would be copied.
          this.fdrStream.Seek(0, SeekOrigin.Begin);
          this.fdrStream.CopyTo(newFdrStream);
          this.fdrStream.Dispose();

          this.fdrStream = newFdrStream;
          drive.DeleteFile(oldFilePath);
        }
           
      // Cleared even when the new file could not be opened, so a failed move is not retried and
      // recording carries on in the old file.
      this.moveFDR = false;
    }


		/// <summary>
		/// Only detaches the data listener; OnRunStateChanged(false) is what stops the background
		/// tasks.
		/// </summary>
		public void Dispose()
		{
			IXBeeRadio radio = xBeeRadio;
			if (radio != null)
				{
				XBeeDevice device = radio.Device;
				if (device != null)
					{
						device.RemoveDataListener(this);
					}
			  }
		}

    #region IVehicle Members

    /// <summary>
    /// Records the heartbeat time used for absence detection and copies the parameters into the
    /// model, then samples the local radio's signal strength away from the receive thread.
    /// </summary>
    public virtual void OnVehicleHeartbeatDetected(IReadOnlyDictionary<string, string> parameters)
    {
      if (!this.MessageOriginatedFromThisVehicle(parameters))
        return;

      IncrementAndUpdateMessagesReceived();

      lastVehicleHeartbeat = DateTime.UtcNow;

      UpdateReceivedDataModel(parameters);

      UnconditionallyUpdateReceivedDataModel("radio_raw_received_bytes_per_sec", xBeeRadio.Device.RawReceivedBytesPerSecond);

      Task.Factory.StartNew(() =>
      {

        // The radio's DB parameter is read on a task. Its first byte is recorded as a 3-byte
        // record after two fixed leading bytes and shown as a negative value, so a byte of 72
        // appears as radio_rssi "-72".
        byte[] db = XBeeRadio.Device.GetParameter("DB");
        if (db != null)
        {
          byte[] data = new byte[3];

          data[0] = 0x80;
          data[1] = 0x01;
          data[2] = db[0];
          this.RecordMessage(data);
          UnconditionallyUpdateReceivedDataModel("radio_rssi", "-" + db[0]);
        }
      });

    }

    /// <summary>
    /// Works like a heartbeat but leaves the heartbeat clock alone, so model updates by themselves
    /// do not keep the vehicle from being reported absent.
    /// </summary>
    public virtual void OnVehicleReceivedModelUpdate(IReadOnlyDictionary<string, string> parameters)
		{
			if (!MessageOriginatedFromThisVehicle(parameters))
				return;

			IncrementAndUpdateMessagesReceived();

			UpdateReceivedDataModel(parameters);

      UnconditionallyUpdateReceivedDataModel("radio_raw_received_bytes_per_sec", xBeeRadio.Device.RawReceivedBytesPerSecond);

    }

		/// <summary>
		/// Copies every pair into the received model and also takes vehicle_name as the display
		/// name.
		/// </summary>
		private void UpdateReceivedDataModel(IReadOnlyDictionary<string, string> parameters)
    {
      foreach (KeyValuePair<string, string> pair in parameters)
      {
        if (pair.Key.Equals("vehicle_name"))
          DisplayName = pair.Value;

        UnconditionallyUpdateReceivedDataModel(pair.Key, pair.Value);
      }

      // If the message contains a vehicle_bound_gcs_address32, asure we have the correct bound state.
      string vehicle_bound_gcs_address32 = null;
      // The bound state is recomputed only after all pairs are stored, so it sees the bound
      // address from this same message.
      if (parameters.TryGetValue("vehicle_bound_gcs_address32", out vehicle_bound_gcs_address32))
        UnconditionallyUpdateReceivedDataModel("vehicle_bound_state", GetBoundState().ToString());
    }

		/// <summary>
		/// Stores a copy of the whole parameter set under its current_picture_index. A later
		/// message with the same index replaces the earlier entry, and messages with no index are
		/// ignored.
		/// </summary>
		public void OnVehicleReceivedPictureInformation(IReadOnlyDictionary<string, string> parameters)
		{
			// Assume the vehicle is spamming this to us.

			string newPicIndex = null;
			if (parameters.TryGetValue("current_picture_index", out newPicIndex))
			{
				UnconditionallyUpdateReceivedDataModel("current_picture_index", newPicIndex);

				Dictionary<String, String> newImageCorners = new Dictionary<string, string>();

				foreach (var pair in parameters)
				{
					newImageCorners[pair.Key] = pair.Value;
				}

				imageCorners[newPicIndex] = newImageCorners;
			}
		}

    /// <summary>
    /// Validates each received calibration and stores the outcome as magcal_result in the received
    /// model.
    /// </summary>
    public void OnVehicleReceivedMagCalMatrix(IReadOnlyDictionary<string, string> parameters)
		{
      // Assume the vehicle is spamming this to us.
			bool result = ValidateMagCal(parameters);

      Logger.Instance.LogMessage("MAGCAL_DEBUG: The validation result is " + result.ToString());

			SetMagCalResult(result);
		}

    /// <summary>
    /// Returns false if any of the three diagonal terms or the three vector terms is missing. The
    /// strings are parsed with Convert.ToSingle, so a value that is not a number throws out of this
    /// method.
    /// </summary>
    protected bool ValidateMagCal(IReadOnlyDictionary<string, string> parameters)
    {
      bool magMatrixPassed = false;
      bool magVectorPassed = false;
      string magCal00String;
      if (!parameters.TryGetValue("magcal_0_0", out magCal00String))
      {
        return false;
      }
      string magCal11String;
      if (!parameters.TryGetValue("magcal_1_1", out magCal11String))
      {
        return false;
      }
      string magCal22String;
      if (!parameters.TryGetValue("magcal_2_2", out magCal22String))
      {
        return false;
      }
			string magCalVector0String;
			if (!parameters.TryGetValue("magcal_vector_0", out magCalVector0String))
			{
				return false;
			}
			string magCalVector1String;
			if (!parameters.TryGetValue("magcal_vector_1", out magCalVector1String))
			{
				return false;
			}
			string magCalVector2String;
			if (!parameters.TryGetValue("magcal_vector_2", out magCalVector2String))
			{
				return false;
			}

			Single magCal00 = Convert.ToSingle(magCal00String);
      Single magCal11 = Convert.ToSingle(magCal11String);
      Single magCal22 = Convert.ToSingle(magCal22String);

			Single magCalVector0 = Convert.ToSingle(magCalVector0String);
			Single magCalVector1 = Convert.ToSingle(magCalVector1String);
			Single magCalVector2 = Convert.ToSingle(magCalVector2String);
      
      // Each ratio must be above 0.89.
      Single mcRatio0To1 = magCal00 / magCal11;
      // Keeping the smaller of a/b and b/a makes each ratio at most 1 whatever the order:
      // diagonals 1.0 and 1.1 give 0.909 and pass, while 1.0 and 1.2 give 0.833 and fail.
      if (mcRatio0To1 > (magCal11 / magCal00))
        mcRatio0To1 = magCal11 / magCal00;

      Single mcRatio1To2 = magCal11 / magCal22;
      if (mcRatio1To2 > (magCal22 / magCal11))
        mcRatio1To2 = magCal22 / magCal11;

      Single mcRatio2To0 = magCal22 / magCal00;
      if (mcRatio2To0 > (magCal00 / magCal22))
        mcRatio2To0 = magCal00 / magCal22;

			// All three pairwise ratios must pass, so each diagonal term must be more than 89% of
			// each of the others.
			if (mcRatio0To1 > 0.89f && mcRatio1To2 > 0.89f && mcRatio2To0 > 0.89f)
      {
        magMatrixPassed = true;
      }

			// Check the magcal vectors
			if ((Math.Abs(magCalVector0) <= 2.0f) &&
						(Math.Abs(magCalVector1) <= 2.0f) && (Math.Abs(magCalVector2) <= 2.0f))
			{
				// Every vector term must lie within ±2.0 inclusive; the method returns true only
				// when both the matrix and the vector checks pass.
				magVectorPassed = true;
			}
			Logger.Instance.LogMessage("MAGCAL_DEBUG: Matrix passed: " + magMatrixPassed.ToString() + " and vector passed is " + magVectorPassed.ToString());
			return (magMatrixPassed && magVectorPassed);
    }

    /// <summary>
    /// Removing the key, rather than storing false, leaves the model with no result until the next
    /// calibration arrives.
    /// </summary>
    public void ClearMagCalResult()
    {
      object oldResult = null;
      receivedDataModel.TryRemove("magcal_result", out oldResult);
    }

    public void SetMagCalResult(bool result)
    {
      UnconditionallyUpdateReceivedDataModel("magcal_result", result);
    }

    #endregion

    /// <summary>
    /// Requested changes are not acted on here; the command task polls requestedDataModel instead.
    /// </summary>
    public override void OnRequestedDataModelParameterChange(KeyValuePair<string, object> pair)
		{
		}

    #region FDR Handling

    /// <summary>
    /// Opens a new recorder file under 0/quantix/temp/, named after DisplayName and the UTC time to
    /// the second, and remembers the name for later moves.
    /// </summary>
    private Stream OpenFdrFile()
    {
      String directory = "0/" + FDR_ROOT;
      this.logFileName = DisplayName + "_" + DateTime.UtcNow.ToString("yyyy_MM_dd_HH_mm_ss") + ".dat";

      return OpenFdrFile(directory, this.logFileName);
    }

    /// <summary>
    /// Creates the folder if needed, then the file. It returns null after logging when no suitable
    /// drive exists or creation throws.
    /// </summary>
    private Stream OpenFdrFile(string directory, string filename)
    {
        Stream stream = null;
        INativeDrive drive = this.getFDRDrive(false, Permissions.READ);

        if (drive == null)
        {
          Logger.Instance.LogMessage("Drive not found for FDR File.");
          return null;
        }
            

        // Set before the file is created, so the path changes even when creation then fails.
        this.fullLogFilePath = directory + filename;

				try
        {
          if (!drive.DirectoryExists(directory))

            drive.CreateDirectory(directory);

          stream = drive.CreateFile(this.fullLogFilePath);

				}
				catch (Exception e)
				{
					Logger.Instance.LogException(e);
				}

      if (stream != null)
        Logger.Instance.LogMessage("FDR opened: '" + drive.Name + "  " + this.fullLogFilePath + "'.");

      return stream;
    }

    /// <summary>
    /// Only records the target folder. RecordMessage performs the move the next time it writes, so
    /// nothing moves until a message is recorded.
    /// </summary>
    public virtual void markFDRFileforMoving(string newDirectory)
    {
      this.newFileDirectory = newDirectory;
      this.moveFDR = true;
    }

    /// <summary>
    /// Does nothing unless a move target was set. Otherwise it forgets the target and starts a
    /// fresh timestamped file in the default folder, disposing the old stream only after the new
    /// one is in place.
    /// </summary>
    public virtual void resetFDRFile()
    {
      if (this.newFileDirectory == "")
        return;

      this.newFileDirectory = "";
      this.moveFDR = false;

      Stream oldFdrStream = this.fdrStream;
      this.fdrStream = this.OpenFdrFile();
      oldFdrStream?.Dispose();
    }

    /// <summary>
    /// Returns the first drive whose volume label contains /storage/emulated, whose size is above
    /// 100,000,000 and whose free space is above 10,000,000, in the drive's own units. With
    /// checkPermissions false, as both calls here pass, the permission flag is not consulted.
    /// </summary>
    private INativeDrive getFDRDrive(bool checkPermissions, Permissions permissions)
    {
        IEnumerable<INativeDrive> drives = storageManager.NativeFileSystem.AvailableNativeDrives;

        foreach (INativeDrive drive in drives)
        {
            if (drive.VolumeLabel.Contains("/storage/emulated"))
            {
                if ((drive.Size > 100000000) && (drive.FreeSpace > 10000000))
                {
                    if (!checkPermissions || drive.Permissions.HasFlag(permissions))
                    {
                        Logger.Instance.LogMessage("*** Saving to internal storage");
                        return drive;
                    }
                    else
                    {
                        Logger.Instance.LogMessage("Internal storage doesn't seem to be ready.");
                    }
                }
                else
                {
                    Logger.Instance.LogMessage("Internal storage error.  Maybe drive is out of space?");
                }
            }
        }
        return null;
    }

    #endregion	

		/// <summary>
		/// Matches the remote_device_address64 parameter against this vehicle's 64-bit address by
		/// string; a missing parameter counts as not from this vehicle.
		/// </summary>
		protected bool MessageOriginatedFromThisVehicle(IReadOnlyDictionary<string, string> parameters)
		{
			string remoteDeviceAddress64 = null;

			if (parameters.TryGetValue("remote_device_address64", out remoteDeviceAddress64) &&
					remoteDeviceAddress64.Equals(remoteXBeeDevice.Get64BitAddress().ToString()))
			{
				return true;
			}
			else
				return false;
		}
    
    /// <summary>
    /// Each accepted callback counts as one message for the per-second rate and the absence check.
    /// </summary>
    private void IncrementAndUpdateMessagesReceived()
    {
      messagesReceived++;
      UnconditionallyUpdateReceivedDataModel("messages_received", messagesReceived.ToString());
    }

    /// <summary>
    /// Defaults shown before the vehicle reports; each later message overwrites only the keys it
    /// carries.
    /// </summary>
    private void SetInitialReceivedDataModel()
    {

      UnconditionallyUpdateReceivedDataModel("avx_time", "0");
      UnconditionallyUpdateReceivedDataModel("messages_received", "0");
      UnconditionallyUpdateReceivedDataModel("messages_sent", "0");
      UnconditionallyUpdateReceivedDataModel("heading", "0.0000");
      UnconditionallyUpdateReceivedDataModel("vehicle_name", "UNKNOWN");
			UnconditionallyUpdateReceivedDataModel("vehicle_type", "Quantix");
			UnconditionallyUpdateReceivedDataModel("alt", "300.0");
      UnconditionallyUpdateReceivedDataModel("gps_invalid", "true");
      UnconditionallyUpdateReceivedDataModel("gps_fix_state", "None");
      UnconditionallyUpdateReceivedDataModel("gps_sv", "0");
      UnconditionallyUpdateReceivedDataModel("lat", "34.269447");
      UnconditionallyUpdateReceivedDataModel("lon", "-118.781479");
      UnconditionallyUpdateReceivedDataModel("motor_controller_1_health", "0");
      UnconditionallyUpdateReceivedDataModel("motor_controller_2_health", "0");
      UnconditionallyUpdateReceivedDataModel("motor_controller_3_health", "0");
      UnconditionallyUpdateReceivedDataModel("motor_controller_4_health", "0");
      UnconditionallyUpdateReceivedDataModel("payload_health", "0");
      UnconditionallyUpdateReceivedDataModel("server_controller_health", "0");
      UnconditionallyUpdateReceivedDataModel("vehicle_bound_gcs_address32", VEHICLE_IS_NOT_BOUND);
      UnconditionallyUpdateReceivedDataModel("autopilot_health", "0");
			
			 UnconditionallyUpdateReceivedDataModel("bytes_received_per_second", "0");
			 UnconditionallyUpdateReceivedDataModel("messages_received_per_second", "0");

			 UnconditionallyUpdateReceivedDataModel("radio_rssi", "-120");
			 UnconditionallyUpdateReceivedDataModel("radio_raw_received_bytes_per_sec", "0");

		}

    /// <summary>
    /// Only a radio whose runtime type is exactly XBeeRadio is taken, because GetType() does not
    /// match subclasses.
    /// </summary>
    public override void OnNewRadioBinding(IRadio boundRadio)
    {
      if (boundRadio.GetType() == typeof(XBeeRadio))
        this.xBeeRadio = (IXBeeRadio)boundRadio;
    }

    /// <summary>
    /// Drops the radio only when it is the one this vehicle is using.
    /// </summary>
    public override void OnRadioUnbinding(IRadio unboundRadio)
    {
      if ((unboundRadio.GetType() == typeof(XBeeRadio)) && (unboundRadio == this.xBeeRadio))
        ShutdownAndRemoveRadio();
    }


    /// <summary>
    /// Detaches the listener and forgets the radio; the heartbeat task then skips the binding step
    /// while xBeeRadio is null.
    /// </summary>
    private void ShutdownAndRemoveRadio()
    {
      if (xBeeRadio != null)
      {
        xBeeRadio.Device.RemoveDataListener(this);  
        this.xBeeRadio = null;
      }
    }


    public override void OnRunStateChanged(bool run)
    {
      if (run)
      {
        // A new token source for each run lets the tasks be started again after a stop, because a
        // cancelled source cannot be reset.
        cancellationTokenSource = new CancellationTokenSource();
        this.StartHeartbeatTask();
        this.StartOperatorCommandTask();

        this.fdrStream = this.OpenFdrFile();
      }
      else
      {
        this.ShutdownAndRemoveRadio();
        // Cancelling wakes both tasks' WaitOne calls, so they leave their loops within one wait.
        cancellationTokenSource.Cancel();
        this.fdrStream?.Flush();
        this.fdrStream?.Dispose();
      }
    }

    /// <summary>
    /// The heartbeat frame goes out with 3 retries starting at 35 ms; the heartbeat task decides
    /// when to call this.
    /// </summary>
    protected void SendGcsHeartbeatMessageToVehicle()
    {
      TransmitPacket packet =
        new TransmitPacket(
          XBeeRadio.Device.GetNextFrameId(),
          remoteXBeeDevice.Get64BitAddress(),
          remoteXBeeDevice.Get16BitAddress(),

          0x00,
          xBeeTransmitOptions,
          GcsHeartbeatBytes);

      SendMessageToVehicle(packet, 3, OPERATOR_COMMAND_RETRY_START_DELAY_MS);
    }

    /// <summary>
    /// Compares the last eight characters of the local 64-bit address with the vehicle's bound
    /// address. With a local address AABBCCDD11223344, a bound value of 11223344 gives
    /// BOUND_TO_THIS_GCS, 0000FFFF gives UNBOUND, and any other non-empty value gives
    /// BOUND_TO_DIFFERENT_GCS.
    /// </summary>
    protected BoundState GetBoundState()
    {
      BoundState boundState = BoundState.UNBOUND;

      int databits = localRadio64BitAddressString.Length;
      string comparistring = localRadio64BitAddressString.Substring(databits - 8);

      
      // Uppercased so that the comparison ignores the case the vehicle sent.
      string vehicle_binding = ((string)GetReceivedDataModelProperty("vehicle_bound_gcs_address32")).ToUpper();

      if (!String.IsNullOrEmpty(vehicle_binding))
      {
        if (!vehicle_binding.Equals(VEHICLE_IS_NOT_BOUND))
          boundState = BoundState.BOUND_TO_DIFFERENT_GCS;

        // Checked after the not-bound test, so a match overrides BOUND_TO_DIFFERENT_GCS.
        if (comparistring.Equals(vehicle_binding))
          boundState = BoundState.BOUND_TO_THIS_GCS;
      }


      return boundState;
    }

    protected bool ThisVehicleIsBoundToThisGcs()
    {
      return GetBoundState() == BoundState.BOUND_TO_THIS_GCS;
    }

    /// <summary>
    /// Maps a raw state byte onto VehicleState; an enum cast keeps a byte with no named member as
    /// its numeric value.
    /// </summary>
    protected VehicleState GetVehicleState(byte value)
    {
      VehicleState vehicleState = VehicleState.UNKNOWN;

      try
      {
        vehicleState = (VehicleState)value;
      }
      catch (Exception e)
      {
        Logger.Instance.LogException(e);
      }

      return vehicleState;
    }

    /// <summary>
    /// With no vehicle_state in the model yet, the vehicle is treated as on the ground.
    /// </summary>
    protected bool VehicleIsOnTheGround()
    {
      object vehicleState = GetReceivedDataModelProperty("vehicle_state");

      if (vehicleState != null)
        return ((string)vehicleState).Equals(VehicleState.ON_THE_GROUND.ToString());

      return true;
    }

    /// <summary>
    /// Also returns true while no state has been received.
    /// </summary>
    protected bool VehicleIsUnknown()
    {
      object vehicleState = GetReceivedDataModelProperty("vehicle_state");

      if (vehicleState != null)
        return ((string)vehicleState).Equals(VehicleState.UNKNOWN.ToString());

      return true;
    }

    /// <summary>
    /// Clearing requestedDataModel first drops requests left from a previous run, so nothing is
    /// sent at start until a new request arrives.
    /// </summary>
    protected void StartOperatorCommandTask()
    {
      this.requestedDataModel.Clear();

      Task.Factory.StartNew(() =>
      {
        try
        {
          // Restarting the clock here gives the vehicle a full 30 s in this run before it can be
          // reported absent.
          lastVehicleHeartbeat = DateTime.UtcNow;

          // WaitOne returns true once cancellation is signalled, so each pass runs about every 100
          // ms until the run stops.
          while (!cancellationTokenSource.IsCancellationRequested && 
                 !cancellationTokenSource.Token.WaitHandle.WaitOne(OPERATOR_COMMAND_TASK_RATE_MS))
          {
            // At least one message is required, so a vehicle never heard from is not reported; a
            // vehicle bound to this GCS is kept even when it falls silent.
            if (messagesReceived > 0 &&
                (DateTime.UtcNow - lastVehicleHeartbeat > TimeSpan.FromMilliseconds(VEHICLE_HEARTBEAT_TIMEOUT_MS)) &&
                !ThisVehicleIsBoundToThisGcs())
            {
              this.radioMonitor.OnExistingVehicleAbsenceDetected(this);
            }

            DateTime now = DateTime.UtcNow;
            if (now > timeOfNextRateCalculation)
						{

								// The overrun is added to the 3000 ms window. For example, 6000
								// bytes over 3000 + 50 ms gives round(6000000 / 3050) = 1967 per
								// second.
								double offsetMs = (now - timeOfNextRateCalculation).TotalMilliseconds;
                double val = Math.Round((bytesReceived * 1000d) / (RECEIVED_BYTES_SEC_INTEGRATON_INTERVAL_MS + offsetMs));
								UnconditionallyUpdateReceivedDataModel("bytes_received_per_second", val.ToString());

                // Messages per second are worked out the same way, from the difference with the
                // count latched at the start of the window.
                val = Math.Round(((messagesReceived - this.messageCountLatch) * 1000d) / (RECEIVED_BYTES_SEC_INTEGRATON_INTERVAL_MS + offsetMs));
								UnconditionallyUpdateReceivedDataModel("messages_received_per_second", val.ToString());

              // The next window starts at now rather than at the old due time, so the overrun is
              // not counted twice.
              timeOfNextRateCalculation = now + TimeSpan.FromMilliseconds(RECEIVED_BYTES_SEC_INTEGRATON_INTERVAL_MS);
              bytesReceived = 0;
              this.messageCountLatch = this.messagesReceived;
            }

            // The chain stops at the first key that is pending, so at most one command is handled
            // per tick and keys earlier in the list take priority, with estop checked first.
            if (!(ConditionallySendOperatorCommand("estop", OperatorCommand.EStop) ||
                  ConditionallySendOperatorCommand("shutdown", OperatorCommand.Shutdown) ||
                  ConditionallySendOperatorCommand("land_now", OperatorCommand.LandNow) ||
                  ConditionallySendOperatorCommand("return_to_home", OperatorCommand.ReturnToHome) ||
                  ConditionallySendOperatorCommand("low_power", OperatorCommand.LowPower) ||
                  ConditionallySendOperatorCommand("load_mission", OperatorCommand.LoadMission) ||
                  ConditionallySendOperatorCommand("preflight", OperatorCommand.Preflight) ||
                  ConditionallySendOperatorCommand("preflight_pitot", OperatorCommand.PreflightPitot) ||
                  ConditionallySendOperatorCommand("preflight_servos", OperatorCommand.PreflightServos) ||
                  ConditionallySendOperatorCommand("version_numbers", OperatorCommand.VersionNumbers) ||
                  ConditionallySendOperatorCommand("aircraft_status", OperatorCommand.VehicleStatus) ||
                  ConditionallySendOperatorCommand("set_xbee_id", OperatorCommand.SetXbeeId) ||
                  ConditionallySendOperatorCommand("set_country_code", OperatorCommand.SetCountryCode) ||
                  ConditionallySendOperatorCommand("preflight_hdg_north", OperatorCommand.PreflightHeadingNorth) ||
                  ConditionallySendOperatorCommand("preflight_hdg_east", OperatorCommand.PreflightHeadingEast) ||
                  ConditionallySendOperatorCommand("preflight_hdg_south", OperatorCommand.PreflightHeadingSouth) ||
                  ConditionallySendOperatorCommand("preflight_hdg_west", OperatorCommand.PreflightHeadingWest) ||

                  ConditionallySendOperatorCommand("start_mag_cal", OperatorCommand.MagCalStart) ||
                  ConditionallySendOperatorCommand("stop_mag_cal", OperatorCommand.MagCalStop) ||
                  ConditionallySendOperatorCommand("get_mag_cal", OperatorCommand.MagCalGet) ||
                  ConditionallySendOperatorCommand("save_mag_cal", OperatorCommand.MagCalSave) ||
                  ConditionallySendOperatorCommand("start_ias_cal", OperatorCommand.IasCalStart) ||
                  ConditionallySendOperatorCommand("save_ias_cal", OperatorCommand.IasCalSave) ||
                  ConditionallySendOperatorCommand("servo_cal", OperatorCommand.ServoCal) ||
                  ConditionallySendOperatorCommand("servo_cmd", OperatorCommand.ServoCmd) ||
                  ConditionallySendOperatorCommand("motor_cmd", OperatorCommand.MotorCmd) ||

                  ConditionallySendOperatorCommand("gps_ant_switch", OperatorCommand.GpsAntSwitch) ||
                  ConditionallySendOperatorCommand("gps_lk_start", OperatorCommand.GpsLkStart) ||
                  ConditionallySendOperatorCommand("gps_lk_stop", OperatorCommand.GpsLkStop) ||

                  ConditionallySendOperatorCommand("ve_lol_start", OperatorCommand.VeLolStart) ||
                  ConditionallySendOperatorCommand("ve_lol_stop", OperatorCommand.VeLolStop) ||

                  ConditionallySendOperatorCommand("batt_low_end", OperatorCommand.BattLowSend) ||
                  ConditionallySendOperatorCommand("batt_crit_low_end", OperatorCommand.BattCritLowSend) ||

                   ConditionallySendOperatorCommand("launch", OperatorCommand.Launch)))

              {

                // No Commands here.  (This will execute every OPERATOR_COMMAND_TASK_RATE_MS.)
              }
          }
        }
        catch (Exception e)
        {
          Logger.Instance.LogException(e);
        }

      }, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Sends the command for commandKey while it is requested and not yet acknowledged. It returns
    /// true whenever the request is still pending, even if the bound check below holds the packet
    /// back, so lower-priority commands keep waiting.
    /// </summary>
    private bool ConditionallySendOperatorCommand(string commandKey, OperatorCommand operatorCommand)
    {


      // VersionNumbers and VehicleStatus are the only commands sent without this GCS being bound
      // to the vehicle.
      bool isBoundCall = !(
          operatorCommand == OperatorCommand.VersionNumbers ||
          operatorCommand == OperatorCommand.VehicleStatus);

      OpComm newOp = new OpComm { command = operatorCommand, isBoundCall = isBoundCall };

      object val = null;
      bool sendCmd = false;

      if (this.requestedDataModel.TryGetValue(commandKey, out val))
      {
        sendCmd = true;
        object argStr = null;

        // The five argument keys are shared by all commands; missing or unparsable values become
        // 0.
        newOp.arg0 = this.requestedDataModel.TryGetValue("arg0", out argStr) ? ParseArg(argStr) : 0;
        newOp.arg1 = this.requestedDataModel.TryGetValue("arg1", out argStr) ? ParseArg(argStr) : 0;
        newOp.arg2 = this.requestedDataModel.TryGetValue("arg2", out argStr) ? ParseArg(argStr) : 0;
        newOp.arg3 = this.requestedDataModel.TryGetValue("arg3", out argStr) ? ParseArg(argStr) : 0;
        newOp.arg4 = this.requestedDataModel.TryGetValue("arg4", out argStr) ? ParseArg(argStr) : 0;

        object rx_val = null;
        // An acknowledgement is the vehicle echoing the requested value under the same key; a null
        // or empty request value can never be acknowledged this way.
        if (this.receivedDataModel.TryGetValue(commandKey, out rx_val) &&
            val != null && !String.IsNullOrEmpty((string)val) &&
            rx_val != null)
        {
          if (rx_val.Equals(val))
          {
            // Clear the request
            object tmp = null;
            // The echo, the request and all shared arguments are removed together, so the next
            // command starts with no leftover arguments.
            receivedDataModel.TryRemove(commandKey, out tmp);
            requestedDataModel.TryRemove(commandKey, out tmp);
            requestedDataModel.TryRemove("arg0", out tmp);
            requestedDataModel.TryRemove("arg1", out tmp);
            requestedDataModel.TryRemove("arg2", out tmp);
            requestedDataModel.TryRemove("arg3", out tmp);
            requestedDataModel.TryRemove("arg4", out tmp);

            sendCmd = false;
            Logger.Instance.LogMessage("BoomVehicleBase: received ACK for " + commandKey + " from " + DisplayName);
          }
        }
      }
      else
      {
        // If something got left in received model, may as well clean it up, it might be a stale ACK
        // from the last command.
        object oldVal = null;
        if (this.receivedDataModel.TryGetValue(commandKey, out oldVal))
        {
          object tmp = null;
          receivedDataModel.TryRemove(commandKey, out tmp);
          Logger.Instance.LogMessage("*** BoomVehicleBase: removed old commandKey ACK from the receivedDataModel: " + commandKey);
        }
      }

      if (sendCmd)
      {
        int bindex = 7;

        // Each send fills its own copy of the static template.
        byte[] OperatorCommandBytes = (byte[])BoomVehicleBase.OperatorCommandBytes.Clone();
        // Arguments are split low byte first: 300 (0x012C) is written as 2C 01, and -1 as FF FF,
        // since only the low 16 bits survive the masks.
        OperatorCommandBytes[bindex] = (byte)operatorCommand;
        OperatorCommandBytes[bindex + 1] = System.Convert.ToByte(newOp.arg0 & 0x00FF);
        OperatorCommandBytes[bindex + 2] = System.Convert.ToByte((newOp.arg0 >> 8) & 0x00FF);

        OperatorCommandBytes[bindex + 3] = System.Convert.ToByte(newOp.arg1 & 0x00FF);
        OperatorCommandBytes[bindex + 4] = System.Convert.ToByte((newOp.arg1 >> 8) & 0x00FF);

        OperatorCommandBytes[bindex + 5] = System.Convert.ToByte(newOp.arg2 & 0x00FF);
        OperatorCommandBytes[bindex + 6] = System.Convert.ToByte((newOp.arg2 >> 8) & 0x00FF);

        OperatorCommandBytes[bindex + 7] = System.Convert.ToByte(newOp.arg3 & 0x00FF);
        OperatorCommandBytes[bindex + 8] = System.Convert.ToByte((newOp.arg3 >> 8) & 0x00FF);

        OperatorCommandBytes[bindex + 9] = System.Convert.ToByte(newOp.arg4 & 0x00FF);
        OperatorCommandBytes[bindex + 10] = System.Convert.ToByte((newOp.arg4 >> 8) & 0x00FF);


        TransmitPacket packet =
          new TransmitPacket(
            XBeeRadio.Device.GetNextFrameId(),
          remoteXBeeDevice.Get64BitAddress(),
          remoteXBeeDevice.Get16BitAddress(),
          0x00,
          xBeeTransmitOptions,
          OperatorCommandBytes);

        // && binds tighter than ||, so commands that need no binding always go, and the others go
        // only when this GCS is bound to the vehicle.
        if (newOp.isBoundCall && GetBoundState() == BoundState.BOUND_TO_THIS_GCS || !newOp.isBoundCall)
        {
          SendMessageToVehicle(packet, OPERATOR_COMMAND_RETRIES, OPERATOR_COMMAND_RETRY_START_DELAY_MS);
          Logger.Instance.LogMessage("BoomVehicleBase: Sent Operator Command " + operatorCommand + " to " + DisplayName);
        }
      }

      return sendCmd;
    }

    /// <summary>
    /// Requests hold objects, so anything that is not a string holding an int parses as 0.
    /// </summary>
    private static int ParseArg(object argStr)
    {
      int result;
      return int.TryParse(argStr as string, out result) ? result : 0;
    }

    /// <summary>
    /// Runs every 1000 ms until cancelled. It keeps the radio's BoundVehicle and the
    /// cmd_bind_gcs_to_vehicle request in line with the vehicle's reported binding, and it sends
    /// heartbeats.
    /// </summary>
    protected void StartHeartbeatTask()
    {
      Task.Factory.StartNew(() =>
      {
        try
        {
          // WaitOne is checked first, so the loop waits a full second before its first pass.
          while (!cancellationTokenSource.Token.WaitHandle.WaitOne(GCS_HEARBEAT_RATE_MS) && !cancellationTokenSource.IsCancellationRequested)
          {
            // Reset cmd_bind_gcs_to_vehicle automatically.
            if ((string)ConditionallyGetParameterValue("vehicle_bound_state", receivedDataModel) == BoundState.BOUND_TO_THIS_GCS.ToString())            
              this.UpdateRequestedDataModel(new Dictionary<string, object>() { { "cmd_bind_gcs_to_vehicle", "true" } });
            
            // Set the XBee radio's bound vehicel field.
            object cmd_bind_val = ConditionallyGetParameterValue("cmd_bind_gcs_to_vehicle", requestedDataModel);
            // A string that bool.Parse rejects, or a non-string value that becomes null, throws
            // here and ends this task through the catch below.
            bool cmd_bind = (cmd_bind_val != null) ? bool.Parse(cmd_bind_val as string) : false;

            if (xBeeRadio != null)
            {
              if (cmd_bind)
              {
                // The radio is claimed only while it is free, and it is released only by the
                // vehicle that holds it.
                if (xBeeRadio.BoundVehicle == null)
                  xBeeRadio.BoundVehicle = this;                
              }
              else if (xBeeRadio.BoundVehicle == this)
                xBeeRadio.BoundVehicle = null;
            }


            // Send Heartbeats to this bound vehicle.
            string vehicle_bound = (string)ConditionallyGetParameterValue("vehicle_bound_gcs_address32", receivedDataModel);
            // Heartbeats go out only while binding is requested, and only to a vehicle that is
            // unbound or whose bound address ends the local 64-bit address; a vehicle bound to
            // another GCS gets none.
            if ((vehicle_bound != null) && cmd_bind)
            {

              if (vehicle_bound.Equals(VEHICLE_IS_NOT_BOUND) || localRadio64BitAddressString.EndsWith(vehicle_bound.ToUpper()))
              {
                  SendGcsHeartbeatMessageToVehicle();

              }
            }
          }
        }
        catch (Exception e)
        {
          Logger.Instance.LogException(e);
        }

      }, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }


  }
}
