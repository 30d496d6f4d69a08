/*
 * Hosts the app's Android screens. It composes services through an IoC container, starts an
 * embedded web server on a local port and loads its pages into web views inside a ViewFlipper. The
 * flipper shows the portrait main page, the landscape engineering page or a blocked view. OnCreate
 * builds the views, the main-thread handler and the log buffer. OnPostCreate hooks the logger,
 * asks for permissions and a battery exemption, calls Start, and begins a loop that flushes
 * buffered log lines to a file about once a second. Storage monitor events lead to document-tree
 * permission dialogs whose result goes back to the monitor in OnActivityResult, controller events
 * move the log file or unlock the engineering view, and OnDestroy stops the server and ends the
 * process.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Net.Http;
using System.IO;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Org.Json;
using Java.Lang;
using Uri = Android.Net.Uri;
using Exception = System.Exception;
using Orientation = Android.Content.Res.Orientation;
using com.ixberel.portable;
using com.ixberel.portable.mef;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.EmbeddedWebServer;
using Mef2Builder;
using Java.IO;
using com.ixberel.lib.core.Droid;
using com.ixberel.portable.gcs;
using com.ixberel.portable.storage.native;
using ActivityFlags = Android.Content.ActivityFlags;

namespace com.ixberel.pgcs.Quantix
{
	[Activity( Label = "Quantix", LaunchMode = LaunchMode.SingleTask, Theme = "@android:style/Theme.NoTitleBar", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize, MainLauncher = false, Icon = "@drawable/QuantixIcon" )]
	[BroadcastReceiver( Enabled = true, Exported = true, Permission = "android.permission.USB_PERMISSION" )]
	[UsesLibrary( "android.hardware.usb.host", Required = true )]
	[IntentFilter( new string[] { "android.hardware.usb.action.USB_DEVICE_ATTACHED" } )]
	[MetaData( "android.hardware.usb.action.USB_DEVICE_ATTACHED", Resource = "@xml/xbee_device_filter" )]
	[IntentFilter( new string[] { "android.hardware.usb.action.USB_DEVICE_DETACHED" } )]
	[MetaData( "android.hardware.usb.action.USB_DEVICE_DETACHED", Resource = "@xml/xbee_device_filter" )]
	public partial class MainActivity : Activity
	{
		// Request code for the document-tree picker. It differs from the PERMISSION_REQUEST_CODE_
		// values 1 to 5, so OnActivityResult can route it to its own case.
		public const int REQUEST_CODE_WRITE_PERMISSIONS = 53;

		// Added as a whole to the runtime request when any of its three permissions is denied.
		private readonly string[] permissionsLocation =
		{
			Android.Manifest.Permission.AccessCoarseLocation,
			Android.Manifest.Permission.AccessFineLocation,
			Android.Manifest.Permission.AccessLocationExtraCommands
		};

		private readonly string[] permissionsManageDocuments =
		{
			Android.Manifest.Permission.ManageDocuments
		};

		// Added as a whole when WriteExternalStorage alone is denied; the read permission is not
		// checked on its own.
		private readonly string[] permissionsStorage =
		{
			Android.Manifest.Permission.ReadExternalStorage,
			Android.Manifest.Permission.WriteExternalStorage
		};

		// Added as a whole when any of the first six is denied. AccessCoarseLocation is not
		// checked for this group, and if the location group is also added it appears twice in the
		// request.
		private readonly string[] permissionsWifi =
		{
			Android.Manifest.Permission.AccessNetworkState,
			Android.Manifest.Permission.AccessWifiState,
			Android.Manifest.Permission.ChangeNetworkState,
			Android.Manifest.Permission.WakeLock,
			Android.Manifest.Permission.ChangeWifiMulticastState,
			Android.Manifest.Permission.Internet,
			Android.Manifest.Permission.AccessCoarseLocation
		};

		private const string TAG = "MainActivity: ";
		private const bool ENGINEERING_OVERRIDE_ENABLE_BUTTONS = false;

		// Runnable posted to the main handler that explains why the write-settings permission is
		// needed. Both buttons end by asking the controller to retry auto-login, and OK first
		// opens the system write-settings screen under the given request code.
		internal class WriteSettingsConfirm : Java.Lang.Object, IRunnable
		{
			private readonly MainActivity activity;
			private readonly int requestCode;

			public WriteSettingsConfirm( MainActivity activity, int requestCode )
			{
				this.activity = activity;
				this.requestCode = requestCode;
			}

			public void Run()
			{
				new AlertDialog.Builder( activity ).SetTitle( Resource.String.PermissionNeeded_LogLocation_Title ).SetMessage( activity.GetString( Resource.String.PermissionNeeded_LogLocation_Body ) ).SetPositiveButton( Resource.String.OK, ( senderAlert, args ) =>
				{
					Intent intent = new Intent( Settings.ActionManageWriteSettings );
					// The login check that follows runs at once and does not wait for the settings
					// screen to return.
					activity.StartActivityForResult( intent, requestCode );

					// Check for Quantix autologins that weren't possible until now.
					activity.controller.CheckForAutoLogin( "" );
				} ).SetNegativeButton( Resource.String.Cancel, ( senderAlert, args ) =>
				{
					// Cancel still runs the auto-login check, so declining the setting does not
					// skip it.
					activity.controller.CheckForAutoLogin( "" );
				} ).Create().Show();

			}
		}

		// Also serves as the pause between log flushes in the background loop started by
		// OnPostCreate.
		private const int UI_UPDATE_RATE_MS = 1000;

		private const double LAT = 34.30935;
		private const double LON = -118.805332;
		private const double r = 4e-3;

		private const string L32_VEHICLE_NAME = "Quantix_38D269DF6E13";
		private const string JEE_VEHICLE_NAME = "HIL04";

		private const int PERMISSION_REQUEST_CODE_EXTERNAL_STORAGE = 1;
		private const int PERMISSION_REQUEST_CODE_LOCATION = 2;
		private const int PERMISSION_REQUEST_CODE_WIFI = 3;
		private const int PERMISSION_REQUEST_CODE_MANAGE_DOCUMENTS = 4;
		private const int PERMISSION_REQUEST_CODE_WRITE_SETTINGS = 5;

		private const bool ENGINEERING_LOGGED_IN_DEFAULT = false;
		private const string QUANTIX_LOG_DIRECTORY = "/storage/emulated/0/quantix/temp/";

		// Shared buffer: HandleLogMessage appends to it from whatever thread raises a logger
		// event, and the background loop reads and clears it each cycle.
		volatile System.Text.StringBuilder logMessages;

		// The same port serves the embedded web server and the localhost URLs built for each page
		// in Start.
		private static readonly ushort listeningPort = 8090;
		private EngGUIController controller;

		private BoomNativeFileSystemMonitor droidFileSystemMonitor;
		private FrameLayout engGUIFrame;
		private ScrollWebView engGuiScrollWebView;
		private Handler handler;
		private HostDevice hostDevice;
		private FrameLayout mainFrame;
		// Set when the user agrees in the drive dialog. OnActivityResult reads it to tell the
		// monitor which drive the granted tree belongs to.
		private INativeDrive nativeDriveAwaitingPermission;
		private AlertDialog permissionsDialog;
		// Guards Start and StopWebServer so composition and shutdown each happen once per run.
		private bool running;
		private IStorageManager storageManager;
		private UsbBroadcastReceiver usbBroadcastReceiver;
		private ViewFlipper viewFlipper;
		// Written by OnUserLoggedInHandler and read inside the lambda that SetFlipperView posts to
		// the main thread.
		volatile bool enableEngineeringGUI;
		private ImageManipulatorAndroid imageManipulator;
		private CancellationTokenSource cancellationTokenSource;
		protected INativeDrive addedSdCard = null;

		// Both add handlers only run the permission prompt; the message string passed in also
		// picks the dialog title.
		protected void OnSdCardAdded( INativeDrive nativeDrive )
		{
			HandleNativeDriveAddedPermissions( (IDroidNativeDrive)nativeDrive, GetString( Resource.String.SdCard_IsAdded ) );
		}

		protected void OnUsbDriveAdded( INativeDrive nativeDrive )
		{
			HandleNativeDriveAddedPermissions( (IDroidNativeDrive)nativeDrive, GetString( Resource.String.UsbDrive_IsAdded ) );
		}

		// Removing either kind of drive clears the controller's flight histories.
		protected void OnSdCardRemoved( INativeDrive nativeDrive )
		{
			controller.ClearFlightHistories();
		}

		protected void OnUsbDriveRemoved( INativeDrive nativeDrive )
		{
			controller.ClearFlightHistories();
		}

		// Turns a JavaScript alert from the engineering web view into a native dialog on the main
		// thread. The page's call stays pending until OK confirms the JsResult or Cancel cancels
		// it.
		void JavascriptAlertHandler( string type, string message, JsResult jsResult )
		{
			handler.Post( () =>
			{
				AlertDialog.Builder builder = new AlertDialog.Builder( this );
				builder.SetTitle( type );
				builder.SetMessage( message );
				builder.SetPositiveButton( "OK", ( senderAlert, args ) =>			
				{
					jsResult.Confirm();
				} );

				builder.SetNegativeButton( "Cancel", ( senderAlert, args ) =>
				{
					jsResult.Cancel();
				} );

				Dialog dialog = builder.Create();
				dialog.Show();
			} );
		}

		// Prompts for access to a newly added drive only when it lacks Read permission and no
		// earlier prompt is on screen. The dialog is built on the main thread, and
		// permissionsDialog is assigned only when that posted action runs.
		protected void HandleNativeDriveAddedPermissions( IDroidNativeDrive nativeDrive, string type )
		{
			// Do not overlap requestPermissionScreens.
			if( this.permissionsDialog != null && this.permissionsDialog.IsShowing )
			{
				return;
			}

			if( nativeDrive.Permissions.HasFlag( global::com.ixberel.portable.storage.native.Permissions.Read ) == false )
			{
				handler.Post( () =>
				{
					AlertDialog.Builder builder = new AlertDialog.Builder( this );
					// The title comes from comparing type with the two resource strings, so any
					// other type leaves the dialog without a title.
					if( type.Equals( GetString( Resource.String.SdCard_IsAdded ) ) )
					{
						builder.SetTitle( Resource.String.ExternalStoragePermission );
					}
					else if( type.Equals( GetString( Resource.String.UsbDrive_IsAdded ) ) )
					{
						builder.SetTitle( Resource.String.UsbDriveDetectedPermission );
					}

					builder.SetMessage(
					GetString( Resource.String.MessageNeedPermission ) + " "
					               + nativeDrive.Name + "?\n" + "\n"
					               + GetString( Resource.String.IfYouSelectCancelOperationWill ) );
					builder.SetPositiveButton( Resource.String.Yes, ( senderAlert, args ) =>
					{
						// Recorded before the picker opens, because OnActivityResult gets only the
						// chosen URI and needs this to know which drive it is for.
						nativeDriveAwaitingPermission = nativeDrive;

						Intent intent = new Intent( Intent.ActionOpenDocumentTree );
						// Asks for read, write, persistable and prefix grants on whatever tree the
						// user picks.
						intent.AddFlags( ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantPersistableUriPermission | ActivityFlags.GrantPrefixUriPermission );
						StartActivityForResult( intent, REQUEST_CODE_WRITE_PERMISSIONS );
					} );

					// No does nothing, so the drive keeps its missing Read flag and the prompt
					// returns only on a later add event.
					builder.SetNegativeButton( Resource.String.No, ( senderAlert, args ) =>
					{
					} );

					permissionsDialog = builder.Create();
					permissionsDialog.Show();
				} );
			}
		}

		// Only the document-tree result does any work. Location, manage-documents and wifi codes
		// are absorbed here, and other codes go to the base class.
		protected override void OnActivityResult( int requestCode, Result resultCode, Intent resultData )
		{
			switch( requestCode )
			{
				case REQUEST_CODE_WRITE_PERMISSIONS:
					// A cancelled or failed pick leaves nativeDriveAwaitingPermission set and the
					// monitor is not told anything.
					if( resultCode == Result.Ok )
					{

						Uri uri = resultData.Data;

						// TakePersistableUriPermission takes only the read and write grant bits,
						// so the other flags on the result are masked off here.
						ActivityFlags takeFlags = resultData.Flags &
						                          ( ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission );



						// The grant is first applied to the app's own package with the result's
						// full flags, then made persistable across restarts.
						this.GrantUriPermission( this.ApplicationContext.PackageName, uri, resultData.Flags );
						this.ContentResolver.TakePersistableUriPermission( uri, takeFlags );
						var permittedUris = this.ContentResolver.PersistedUriPermissions;
						var permittedOutUris = this.ContentResolver.OutgoingPersistedUriPermissions;

						// The monitor is told the drive now has both Read and Write, keyed by the
						// tree URI in string form.
						droidFileSystemMonitor.InvokePermissionGranted( nativeDriveAwaitingPermission, uri.ToString(), global::com.ixberel.portable.storage.native.Permissions.Read | global::com.ixberel.portable.storage.native.Permissions.Write );
						Logger.Instance.LogMessage( "*** SD granted." );

					}

					break;
				case PERMISSION_REQUEST_CODE_LOCATION:
					break;
				case PERMISSION_REQUEST_CODE_MANAGE_DOCUMENTS:
					break;
				case PERMISSION_REQUEST_CODE_WIFI:
					break;
				default:
					base.OnActivityResult( requestCode, resultCode, resultData );
					break;
			}

		}

		// WriteSystemSettingsPermissionIsNeeded returns false on every path, so the runtime
		// permission check always follows.
		protected void VerifyAllPermissions()
		{
			if( !WriteSystemSettingsPermissionIsNeeded() )
			{
				SomeRegularPermissionsAreNeeded();
			}
		}

		private bool SomeRegularPermissionsAreNeeded()
		{
			// Runtime permission checks run only from API level 23; on older levels nothing is
			// requested and false is returned.
			if( (int)Build.VERSION.SdkInt > 22 )
			{
				var permissions = new List<string>();
				if( CheckSelfPermission( Android.Manifest.Permission.AccessCoarseLocation ).Equals( Permission.Denied ) ||
				    CheckSelfPermission( Android.Manifest.Permission.AccessFineLocation ).Equals( Permission.Denied ) ||
				    CheckSelfPermission( Android.Manifest.Permission.AccessLocationExtraCommands ).Equals( Permission.Denied ) )
				{
					permissions.AddRange( permissionsLocation );
				}
            
				if( CheckSelfPermission( Android.Manifest.Permission.ManageDocuments ).Equals( Permission.Denied ) )
				{
					permissions.AddRange( permissionsManageDocuments );
				}
            
				if( CheckSelfPermission( Android.Manifest.Permission.AccessNetworkState ).Equals( Permission.Denied ) ||
				    CheckSelfPermission( Android.Manifest.Permission.AccessWifiState ).Equals( Permission.Denied ) ||
				    CheckSelfPermission( Android.Manifest.Permission.ChangeNetworkState ).Equals( Permission.Denied ) ||
				    CheckSelfPermission( Android.Manifest.Permission.WakeLock ).Equals( Permission.Denied ) ||
				    CheckSelfPermission( Android.Manifest.Permission.ChangeWifiMulticastState ).Equals( Permission.Denied ) ||
				    CheckSelfPermission( Android.Manifest.Permission.Internet ).Equals( Permission.Denied ) )
				{
					permissions.AddRange( permissionsWifi );
				}

				if( CheckSelfPermission( Android.Manifest.Permission.WriteExternalStorage ).Equals( Permission.Denied ) )
				{
					permissions.AddRange( permissionsStorage );
				}

				// All missing groups go out in one request under the wifi code, which
				// OnRequestPermissionsResult handles in its default branch.
				if( permissions.Count > 0 )
				{
					RequestPermissions( permissions.ToArray(),
						PERMISSION_REQUEST_CODE_WIFI );

					return true;
				}
			}

			return false;
		}

		private bool WriteSystemSettingsPermissionIsNeeded()
		{
				// When the app cannot write system settings, the explanation dialog is queued on
				// the main handler rather than shown here.
				if( !Settings.System.CanWrite( this ) )
				{
					handler.Post( new WriteSettingsConfirm( this, PERMISSION_REQUEST_CODE_WRITE_SETTINGS ) );

					return false;
				}

			return false;
		}


		// Only the external-storage code reads a result, and only its first entry; every other
		// code is ignored.
		public override void OnRequestPermissionsResult( int requestCode, string[] permissions, Permission[] grantResults )
		{
			switch( requestCode )
			{
				case PERMISSION_REQUEST_CODE_EXTERNAL_STORAGE:
					Permission grantedExternal = grantResults[0];

					break;
				default:
					break;
			}
		}

		// Both toast helpers hand off to the UI thread, so they can be called from background
		// threads.
		private void ShowShortToast( string message )
		{
			this.RunOnUiThread( () =>
			{
				Toast.MakeText( this, message, ToastLength.Short ).Show();
			} );
		}

		private void ShowLongToast( string message )
		{
			this.RunOnUiThread( () =>
			{
				Toast.MakeText( this, message, ToastLength.Long ).Show();
			} );
		}

		// Subscribed to the logger in OnPostCreate. Each line gets a UTC stamp here, and later
		// each whole batch gets one local-time stamp in WriteToSdCardLog.
		protected void HandleLogMessage( string message )
		{
			Log.Debug( "pgcs", message );
			logMessages.AppendLine( DateTime.UtcNow + ": " + message );
		}

		// Both stay empty until the first write or relocation; ChangeAppLogLocationHandler sets
		// them.
		string logDirectory = "";
		string logFileName = "";

		// Appends one batch of text to the current log file, opening and closing the file on each
		// call. An empty batch writes nothing and does not create the file.
		protected void WriteToSdCardLog( string message )
		{
			if( message.Length == 0 )
				return;

			// An empty file name means no location has been chosen yet. Passing an empty directory
			// selects the default log directory with a new time-stamped file name.
			if( logFileName == "" )
			{
				// We have not yet run. Do a confirmation that the
				//   Quantix Log file is being created.
				ChangeAppLogLocationHandler( "" );
			}

			Stream outputStream = null;

			lock( logDirectory )
			{
				Java.IO.File sdCardLogFile = new Java.IO.File( logDirectory + logFileName );

				// Creates any missing parent folders so the append can succeed on first use.
				sdCardLogFile.ParentFile.Mkdirs();

				outputStream = new FileStream( sdCardLogFile.AbsolutePath, FileMode.Append, FileAccess.Write );
				if( outputStream != null && outputStream.CanWrite )
				{
					// The separator and local time are added once per batch, not per line, because
					// the background loop passes the whole buffer as one message.
					message = "\n\r" + DateTime.Now + " " + message;

					var bytes = System.Text.Encoding.UTF8.GetBytes( message );
					outputStream.Write( bytes, 0, bytes.Length );

					outputStream.Dispose();
				}
			}
		}

		// An empty directory switches to the default log directory with a new file name built from
		// UTC time as year_month_day_hour_minute_second_app.log, and does nothing if that
		// directory is already in use. Any other value moves the current file under
		// /storage/emulated/ and keeps its name.
		private void ChangeAppLogLocationHandler( string directory )
		{
			lock( logDirectory )
			{
				if( directory == "" )
				{
					// Relocate to internal SDCARD.
					if( logDirectory != QUANTIX_LOG_DIRECTORY )
					{
						logDirectory = QUANTIX_LOG_DIRECTORY;
						logFileName = DateTime.UtcNow.ToString( "yyyy_MM_dd_HH_mm_ss" ) + "_app.log";
						return;
					}
				}
				else
				{
					// Relocate to SD Card.
					Java.IO.File oldFile = new Java.IO.File( logDirectory + logFileName );
					// The directory is joined with no separator added, so it must end with a slash
					// for the file to land inside it. For directory "abc/" the new path is
					// /storage/emulated/abc/ followed by the file name.
					Java.IO.File newFile = new Java.IO.File( "/storage/emulated/" + directory + logFileName );

					// The directory switch below happens whether or not the rename succeeds.
					oldFile.RenameTo( newFile );

					logDirectory = "/storage/emulated/" + directory;
				}
			}
		}//ChangeAppLogLocationHandler

		// Orientation and size changes are declared in ConfigurationChanges, so the activity is
		// not recreated and the flipper is switched here instead.
		public override void OnConfigurationChanged( Configuration newConfig )
		{
			base.OnConfigurationChanged( newConfig );
			SetFlipperView( newConfig.Orientation );
		}

		// Picks the flipper child on the main thread. Landscape shows child 0 if engineering is
		// enabled and child 2 if not, portrait shows child 1, and any other orientation value
		// leaves it unchanged.
		protected void SetFlipperView( Orientation orientation )
		{
			handler.Post( () =>
			{
				if( orientation == Orientation.Landscape )
				{
					if( enableEngineeringGUI )
					{
						Logger.Instance.LogMessage( "Switching to Engineering GUI." );
						viewFlipper.DisplayedChild = 0;
						engGUIFrame.Invalidate();
					}
					else
					{
						Logger.Instance.LogMessage( "Switching to Engineering GUI blocked." );
						viewFlipper.DisplayedChild = 2;
					}
				}
				else if( orientation == Orientation.Portrait )
				{
					viewFlipper.DisplayedChild = 1;
					mainFrame.Invalidate();
				}
			} );
		}//SetFlipperView

		// The test looks for L32_VEHICLE_NAME in the controller's whole vehicle list, not at
		// vehicleName. A match frees rotation and takes the same path as an engineer login.
		protected void OnVehicleConnected( string vehicleName )
		{
			if( controller.GetVehicles().Contains( L32_VEHICLE_NAME ) )
			{
				// Let the user rotate to landscape to show Eng screen.
				RequestedOrientation = ScreenOrientation.FullUser;

				// Enable Engineer
				OnUserLoggedInHandler( UserType.Engineer );
			}
		}//OnVehicleConnected

		protected void OnVehicleDisconnected( string vehicleName )
		{
		}//OnVehicleDisconnected

		// Prepares what later steps depend on: the views used by Start, the main-thread handler
		// used by dialogs and SetFlipperView, and the log buffer that HandleLogMessage writes to.
		protected override void OnCreate( Bundle bundle )
		{
			base.OnCreate( bundle );

			Log.Debug( TAG, "OnCreate" );

			running = false;
			RequestWindowFeature( WindowFeatures.NoTitle );
			Window.SetFlags( WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn );

			SetContentView( Resource.Layout.activity_main );

			usbBroadcastReceiver = new UsbBroadcastReceiver();

			// Inflate the Quantix GUIs to populate the viewer.
			viewFlipper = this.FindViewById<ViewFlipper>( Resource.Id.viewFlipper );
			mainFrame = this.FindViewById<FrameLayout>( Resource.Id.mainFrame );
			engGUIFrame = this.FindViewById<FrameLayout>( Resource.Id.engGUIFrame );

			// Starts locked to portrait; only an engineering login or a matching vehicle frees
			// rotation.
			RequestedOrientation = ScreenOrientation.Portrait;
			enableEngineeringGUI = false;

			handler = new Handler( Looper.MainLooper );

			// This sets DNS lookup time to zero so that a new lookup will happen for the 
			//  host name after a network is disconnected.  This fixes the problem where we were not able
			//  to login to our web server after the WiFi connection on the phone was changed from WiFi
			//  to a hotspot.
			System.Net.ServicePointManager.DnsRefreshTimeout = 0;

			cancellationTokenSource = new CancellationTokenSource();
			// Must exist before OnPostCreate subscribes HandleLogMessage, which appends to it.
			logMessages = new System.Text.StringBuilder();
		}

		// Runs after OnCreate, so the handler and buffer exist when the logger is hooked and Start
		// composes the app. Its last step starts a long-running loop that flushes the log buffer
		// until the token is cancelled.
		protected override void OnPostCreate( Bundle bundle )
		{
			base.OnPostCreate( bundle );

			Log.Debug( TAG, "OnPostCreate" );

			// Subscribed first so the version line and every later message reach the log file.
			Logger.Instance.OnMessage += HandleLogMessage;

			// Log the version number so it appear in field logs
			string versionNumber = Android.App.Application.Context.ApplicationContext.PackageManager.GetPackageInfo( Android.App.Application.Context.ApplicationContext.PackageName, 0 ).VersionName;
			Logger.Instance.LogMessage( "APP VERSION: " + versionNumber );

			VerifyAllPermissions();

			SetDozeOptimization();

			Start();

			Task.Factory.StartNew( () =>
			{
				while( !cancellationTokenSource.IsCancellationRequested )
				{
					try
					{
						// Messages appended between ToString and Clear are dropped, since Clear
						// empties the whole buffer and not just the text that was written. Text
						// that could not be written is dropped too, so a failing file neither
						// grows the buffer nor skips the wait.
						WriteToSdCardLog( logMessages.ToString() );
					}
					catch( Exception ex )
					{
						Logger.Instance.LogMessage( "MainActivity:  Failed to write log to filesystem." );
						Logger.Instance.LogException( ex );
					}
					logMessages.Clear();
					// Waiting on the token's handle lets cancellation end the pause at once
					// instead of after the full interval.
					cancellationTokenSource.Token.WaitHandle.WaitOne( UI_UPDATE_RATE_MS );
				}
			}, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default );
		}//OnPostCreate

		// Registering here pairs with UnregisterReceiver in OnPause. hostDevice is null-checked
		// because Start leaves it null when composition fails.
		protected override void OnResume()
		{
			base.OnResume();

			Log.Debug( TAG, "OnResume" );

			this.RegisterReceiver( usbBroadcastReceiver, usbBroadcastReceiver.Filter );
			hostDevice?.StartLocationUpdates();
			hostDevice?.StartGyroscopeMeasurements();
		}

		// Android API 23+ sets new Power Use options
		public void SetDozeOptimization()
		{
			// Opens the system prompt to exempt the app from battery optimization only when it is
			// not already exempt. Any exception is logged and startup continues.
			try
			{
				var intent = new Intent();
				string packageName = Android.App.Application.Context.ApplicationContext.PackageName;
				PowerManager pm = (PowerManager)Android.App.Application.Context.ApplicationContext.GetSystemService
					( PowerService );

				if( !pm.IsIgnoringBatteryOptimizations( packageName ) )
				{
					Logger.Instance.LogMessage( "Attempting to open intent to allow user to" +
					                            " set app as 'non-battery-optimized'" );

					intent.SetAction( global::Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations );
					intent.SetData( Uri.Parse( "package:" + packageName ) );

					this.StartActivity( intent );
				}
			}
			catch( Exception ex )
			{
				Logger.Instance.LogException( ex );
			}
		}//setDozeOptimization

		// The guard makes sure parts are composed and the web server is started only once. When
		// composition returns null, only the memory check runs, and hostDevice stays null.
		private void Start()
		{
			if( !running )
			{
				// A null container leaves hostDevice, controller, storageManager and the monitor
				// unset.
				IIocContainer iocContainer = DistributedComposition.ConditionallyComposeParts();

				if( null != iocContainer )
				{
					hostDevice = (HostDevice)iocContainer.GetInstance<IHostDevice>();
					droidFileSystemMonitor = (BoomNativeFileSystemMonitor)iocContainer.GetInstance<INativeFileSystem>();
					storageManager = iocContainer.GetInstance<IStorageManager>();

					// The port is set before StartWebServer sets Run.
					EwsComposer.WebServer.TcpListeningPort = listeningPort;
					controller = (EngGUIController)iocContainer.GetInstance<IAppController>();
					IApplicationManager applicationManager = iocContainer.GetInstance<IApplicationManager>();

					// Called before the page loop, so on this first pass engGuiScrollWebView is
					// still null and StartWebServer attaches no alert handler; the loop below
					// attaches it.
					StartWebServer();

					foreach( IApplication application in applicationManager.Applications )
					{
						if( application.UiControl != null )
						{
							UiControl uiControl = (UiControl)application.UiControl;

							// Pages are told apart by URL suffix. The engineering page is checked
							// first, and a page matching neither suffix gets no view.
							if( application.HomePageUrl.EndsWith( "pgcs_eng/pgcs_eng.html" ) )
							{
								uiControl.Init( engGUIFrame, hostDevice, this );

								// The engineering page's view is replaced with a scroll web view
								// after Init, while the main page keeps the view Init leaves.
								engGuiScrollWebView = new ScrollWebView( Android.App.Application.Context );
								engGuiScrollWebView.WebChromeClient.jsAlert += JavascriptAlertHandler;
								uiControl.NativeView = engGuiScrollWebView;
								this.engGUIFrame.AddView( uiControl.NativeView );

								application.UiControl.Url = new System.Uri( "http://localhost:" + listeningPort + application.HomePageUrl );

								FrameLayout.LayoutParams frameLayoutParams = new
									FrameLayout.LayoutParams( ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent )
										{
											Gravity = GravityFlags.NoGravity,
											LeftMargin = uiControl.Left,
											TopMargin = uiControl.Top
										};

								uiControl.NativeView.LayoutParameters = frameLayoutParams;
							}
							else if( application.HomePageUrl.EndsWith( "index.html" ) )
							{
								uiControl.Init( mainFrame, hostDevice, this );
								this.mainFrame.AddView( uiControl.NativeView );

								application.UiControl.Url = new System.Uri( "http://localhost:" + listeningPort + application.HomePageUrl );

								FrameLayout.LayoutParams frameLayoutParams = new
									FrameLayout.LayoutParams( ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent )
									{
										Gravity = GravityFlags.NoGravity,
										LeftMargin = uiControl.Left,
										TopMargin = uiControl.Top
									};

								uiControl.NativeView.LayoutParameters = frameLayoutParams;
							}
						}
					}

					// The host device lays the placed panels out in the flipper, and again on each
					// dock change.
					hostDevice.Init( this, viewFlipper );

					// Start GPS and Gyros.
					hostDevice.InitGpsAndGyros( this );

					// Applies the current orientation now that the views exist; with no login yet,
					// landscape shows the blocked child.
					SetFlipperView( this.Resources.Configuration.Orientation );

					// Runs only when composition succeeded, because it needs storageManager.
					checkAvailableDiskSpace();
				}

				try
				{
					ActivityManager.MemoryInfo activityManager = new ActivityManager.MemoryInfo();
					ActivityManager activityManagerObj = (ActivityManager)GetSystemService ( ActivityService );
					activityManagerObj.GetMemoryInfo( activityManager );

					if( activityManager != null )
					{
						Logger.Instance.LogMessage( "=======>>>>>>>>>> Memory total: " +
						                            activityManager.TotalMem +
						                            " avail: " + activityManager.AvailMem +
						                            " Low: " + activityManager.LowMemory );
					}
				}
				catch( Exception ex )
				{
					Logger.Instance.LogException( ex );
				}

				// Set even when composition returned null, so a later call does not retry
				// composition.
				running = true;
			}
		}//Start

		// Wires monitor, alert and controller events before setting Run, and starts drive
		// monitoring with the shared USB receiver. StopWebServer removes these same subscriptions.
		private void StartWebServer()
		{
			Log.Debug( TAG, "StartWebServer()" );

			if( EwsComposer.WebServer != null )
			{
				if( droidFileSystemMonitor != null )
				{
					droidFileSystemMonitor.sdCardAdded += OnSdCardAdded;
					droidFileSystemMonitor.sdCardRemoved += OnSdCardRemoved;

					droidFileSystemMonitor.usbDriveAdded += OnUsbDriveAdded;
					droidFileSystemMonitor.usbDriveRemoved += OnUsbDriveRemoved;

					droidFileSystemMonitor.StartMonitoring ( this, usbBroadcastReceiver );
				}

				if( engGuiScrollWebView != null )
				{
					engGuiScrollWebView.WebChromeClient.jsAlert += JavascriptAlertHandler;
				}

				if( controller != null )
				{
					imageManipulator = new ImageManipulatorAndroid();

					controller.UserLoggedIn += OnUserLoggedInHandler;
					controller.ChangeAppLogLocation += ChangeAppLogLocationHandler;
					controller.SetImageManipulator( imageManipulator );
					controller.SetVehicleRadioDelegates( OnVehicleConnected, OnVehicleDisconnected );

					// Pass along the app version to the controller for forensics
					controller.appVersionNumber = PackageManager.GetPackageInfo ( PackageName, 0 ).VersionName;

					// The quick-look cache is cleaned before the flight histories load.
					controller.CleanQuickLookCache();

					Logger.Instance.LogMessage( "Loading Flight History on Startup" );
					// This will preload the first vehicle in the list if needed
					controller.LoadFlightHistories( null );
				}

				EwsComposer.WebServer.Run = true;
				Logger.Instance.LogMessage( "StartWebServer: starting." );
			}
		}

		// Acts only while running is set. It removes each subscription StartWebServer added, then
		// closes the composer, and clearing running lets Start compose again.
		private void StopWebServer()
		{
			if( EwsComposer.WebServer != null && running )
			{
				Log.Debug( TAG, ".StopWebServer()" );
				if( droidFileSystemMonitor != null )
				{
					droidFileSystemMonitor.sdCardAdded -= OnSdCardAdded;
					droidFileSystemMonitor.sdCardRemoved -= OnSdCardRemoved;

					droidFileSystemMonitor.usbDriveAdded -= OnUsbDriveAdded;
					droidFileSystemMonitor.usbDriveRemoved -= OnUsbDriveRemoved;

					Log.Debug( TAG, ".StopWebServer: Stopping DroidFileSystemMonitor." );
					droidFileSystemMonitor.StopMonitoring();
				}

				if( engGuiScrollWebView != null )
				{
					engGuiScrollWebView.WebChromeClient.jsAlert -= JavascriptAlertHandler;
				}

				if( controller != null )
				{
					controller.UserLoggedIn -= OnUserLoggedInHandler;
					controller.ChangeAppLogLocation -= ChangeAppLogLocationHandler;
				}

				// Composer shutdown runs only after every handler has been removed.
				EwsComposer.OnAppClosing();

				running = false;
			}
		}//StopWebServer

		// Only an engineer login enables the engineering view and rotation. Any other user type
		// disables the view but leaves the requested orientation and the controller's engineering
		// flag as they were.
		private void OnUserLoggedInHandler( UserType userType )
		{
			enableEngineeringGUI = userType == UserType.Engineer;

			if( enableEngineeringGUI )
			{
				RequestedOrientation = ScreenOrientation.FullUser;

				controller.EngineeringUserLoggedIn = true;
			}
			SetFlipperView( this.Resources.Configuration.Orientation );
		}

		protected override void OnPause()
		{
			base.OnPause();

			Log.Debug( TAG, "OnPause" );

			// Pairs with the registration in OnResume.
			this.UnregisterReceiver( usbBroadcastReceiver );
			hostDevice?.StopLocationUpdates();
			hostDevice?.StopGyroscopeMeasurements();

			// Do not stop web server here or we will loose logins (native connector)
		}

		protected override void OnStop()
		{
			base.OnStop();

			Logger.Instance.LogMessage( "OnStop" );

			// Do not stop web server here or we will loose logins (native connector)
		}

		protected override void OnStart()
		{
			base.OnStart();

			Log.Debug( TAG, "OnStart" );
		}

		protected override void OnRestart()
		{
			base.OnRestart();

			Log.Debug( TAG, "OnRestart" );
		}

		// Back asks for confirmation; OK finishes the activity, which leads to OnDestroy stopping
		// the server and ending the process.
		public override void OnBackPressed()
		{
			AlertDialog.Builder builder = new AlertDialog.Builder( this );
			builder.SetMessage( "Press OK to confirm exit." );
			builder.SetPositiveButton( "OK", ( s, e ) => Finish() );
			builder.SetNegativeButton( "Cancel", ( s, e ) => { } );
			builder.Create().Show();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			Log.Debug( TAG, "OnDestroy" );

			// Stops the server before Exit, because Exit(0) ends the whole process and nothing
			// after it runs.
			StopWebServer();

			System.Environment.Exit( 0 );
		}

		// Checks only drives whose VolumeLabel contains /storage/emulated and warns when free
		// space is below 20 MB.
		protected void checkAvailableDiskSpace()
		{
			foreach( INativeDrive nativeDrive in storageManager.NativeFileSystem.AvailableNativeDrives )
			{
				if( nativeDrive.VolumeLabel.Contains( "/storage/emulated" ) )
				{
					// Default minimum space we need on the internal drive is 20 mb
					long spaceMinimumInternal = 20971520; 

					// 20971520 is 20 × 1048576. The warning shows free space in whole megabytes by
					// integer division, so 15,000,000 bytes shows as 14.
					if( nativeDrive.FreeSpace < spaceMinimumInternal ) // convert to mb and provide more meaningful detail
					{
						string msg = GetString( Resource.String.InternalStorageWarningMessage ); 

						new AlertDialog.Builder ( this ).SetTitle ( Resource.String.InternalStorageWarningTitle ).SetMessage ( string.Format(msg, nativeDrive.FreeSpace / 1048576 ) ).SetPositiveButton ( Resource.String.OK,
							( senderAlert, args ) =>
							{

							} ).Create().Show();
					}
					else
					{
						Logger.Instance.LogMessage( "Internal storage has " + nativeDrive.FreeSpace + " bytes available." );
					}

				}
			}
		}
	}
}
