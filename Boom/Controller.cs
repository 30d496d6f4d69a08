using com.ixberel.portable.gcs;
using com.ixberel.portable.application.framework;
using com.ixberel.pgcs;
using com.ixberel.portable.mef;
using com.ixberel.portable.pgcs;
using com.ixberel.pgcs.FlightPlanManager;
using com.ixberel.portable.EmbeddedWebServer;
using com.ixberel.portable.wifi;
using com.ixberel.portable.ftp;
using com.ixberel.portable;

namespace com.ixberel.pgcs.Quantix
{
	///<summary>
	/// This class is the main brain and embodies all "Application" logic from a high level perspective.
	/// While the embedded server instance is running this is the base context used as reference. 
	/// This context will be passed a long to all handles and all handlers will receive a weak refernce to it.
	/// This object is instantiated when the embedded web server starts. Any object that is passed through 
	/// the mef interface over various form factors to aid in decoupling.
	/// </summary>
	public class Controller : ControllerBase
	{
		#region ** Constructors and Finalizer

		/// <summary>
		/// All twelve services are handed straight to the base without checks or storage here, so
		/// null arguments are left for the base to deal with.
		/// </summary>
		public Controller (
		    IApplicationManager applicationManager, 
		    IWebSocketManager webSocketManager, 
		    IStorageManager storageManager, 
		    IVehicleManager vehicleManager, 
		    IHostDevice hostDevice, 
		    IMaptileProviderManager maptileProviderManager, 
		    IDtedProvider dtedProvider, 
		    IContingencyAnnotator contingencyAnnotator,
		    ICryptoManager cryptoManager,
		    IGeoCodec geoCodec,
		    IWifiManager wifiManager, 
		    IFtpManager ftpManager)
			: base(applicationManager, webSocketManager, storageManager, vehicleManager, hostDevice, maptileProviderManager, dtedProvider, contingencyAnnotator, cryptoManager, geoCodec, wifiManager, ftpManager)
		{ 
		}

		#endregion
	}
}
