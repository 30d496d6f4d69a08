// Stand-in for Mono.Android: Android.App (the application context, Activity with its lifecycle, which
// Instrumentation runs on the UI thread for a host, alert dialogs, which log their text, the manifest
// attributes, ActivityManager, PendingIntent for broadcasts) and Android.Manifest's permission names.
// The user's answer to a dialog is the setting QUANTIX_DIALOG_ANSWER ("positive" or "negative": the
// button pressed); the document tree the user picks is the folder of QUANTIX_DOCUMENT_TREE. With no
// setting nobody answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;

namespace Android.App
{
	public class Application : Context
	{
		public static Context Context { get; } = new Application();
	}

	public enum Result
	{
		Canceled = 0,
		Ok = -1
	}

	/// <summary>
	/// One activity runs on the stand-in device. Its layout is inflated from the app's layout file.
	/// </summary>
	public class Activity : Context
	{
		private View contentView;

		/// <summary>
		/// An activity of an app (a namespace with a Resource class) makes that app's resources
		/// the ones in use.
		/// </summary>
		public Activity()
		{
			var resource = GetType().Assembly.GetType(GetType().Namespace + ".Resource");
			if (resource != null)
			{
				Resources.App = resource;
			}
		}

		/// <summary>
		/// The orientation the running activity asks for.
		/// </summary>
		internal static ScreenOrientation Requested { get; private set; } = ScreenOrientation.Unspecified;

		public ScreenOrientation RequestedOrientation
		{
			get { return Requested; }
			set { Requested = value; }
		}

		public Window Window { get; } = new Window();

		protected internal virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		protected internal virtual void OnStart()
		{
		}

		protected internal virtual void OnRestart()
		{
		}

		protected internal virtual void OnPostCreate(Bundle savedInstanceState)
		{
		}

		protected internal virtual void OnResume()
		{
		}

		protected internal virtual void OnPause()
		{
		}

		protected internal virtual void OnStop()
		{
		}

		protected internal virtual void OnDestroy()
		{
		}

		protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
		}

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
		{
		}

		public virtual void OnConfigurationChanged(Configuration newConfig)
		{
		}

		public virtual void OnBackPressed()
		{
			Finish();
		}

		/// <summary>
		/// The host ends the activity; here it is only logged.
		/// </summary>
		public void Finish()
		{
			Android.Util.Log.Debug("Activity", "Finish");
		}

		public bool RequestWindowFeature(WindowFeatures featureId)
		{
			return true;
		}

		public void SetContentView(int layoutResID)
		{
			contentView = LayoutInflater.Inflate(this, layoutResID);
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)contentView?.FindViewById(id);
		}

		/// <summary>
		/// Another app's screen is only logged, apart from the document tree picker, which gives the
		/// folder of QUANTIX_DOCUMENT_TREE as the picked tree.
		/// </summary>
		public void StartActivityForResult(Intent intent, int requestCode)
		{
			Android.Util.Log.Debug("Activity", "StartActivityForResult " + intent.Action);
			var tree = Android.StandIn.Setting("QUANTIX_DOCUMENT_TREE");
			if (intent.Action == Intent.ActionOpenDocumentTree && tree != null)
			{
				var result = new Intent().SetData(Android.Net.Uri.Parse(new System.Uri(Path.GetFullPath(tree)).AbsoluteUri));
				result.Flags = intent.Flags;
				Looper.MainLooper.Post(() => OnActivityResult(requestCode, Result.Ok, result));
			}
		}

		/// <summary>
		/// The answer of QUANTIX_PERMISSIONS, if any, comes back for every permission asked.
		/// </summary>
		public void RequestPermissions(string[] permissions, int requestCode)
		{
			Android.Util.Log.Debug("Activity", "RequestPermissions " + string.Join(", ", permissions));
			var answer = Android.StandIn.Setting("QUANTIX_PERMISSIONS");
			if (answer == "granted" || answer == "denied")
			{
				var results = permissions.Select(permission => answer == "granted" ? Permission.Granted : Permission.Denied).ToArray();
				Looper.MainLooper.Post(() => OnRequestPermissionsResult(requestCode, permissions, results));
			}
		}

		public void RunOnUiThread(Action action)
		{
			if (Looper.MainLooper.IsCurrentThread)
			{
				action();
			}
			else
			{
				Looper.MainLooper.Post(action);
			}
		}
	}

	/// <summary>
	/// Runs an activity's lifecycle for a host, each call on the UI thread, and waits for it.
	/// </summary>
	public class Instrumentation : Java.Lang.Object
	{
		public void CallActivityOnCreate(Activity activity, Bundle icicle)
		{
			OnUiThread(() => activity.OnCreate(icicle));
		}

		public void CallActivityOnStart(Activity activity)
		{
			OnUiThread(activity.OnStart);
		}

		public void CallActivityOnPostCreate(Activity activity, Bundle icicle)
		{
			OnUiThread(() => activity.OnPostCreate(icicle));
		}

		public void CallActivityOnResume(Activity activity)
		{
			OnUiThread(activity.OnResume);
		}

		public void CallActivityOnPause(Activity activity)
		{
			OnUiThread(activity.OnPause);
		}

		public void CallActivityOnStop(Activity activity)
		{
			OnUiThread(activity.OnStop);
		}

		public void CallActivityOnDestroy(Activity activity)
		{
			OnUiThread(activity.OnDestroy);
		}

		private static void OnUiThread(Action action)
		{
			ExceptionDispatchInfo error = null;
			using (var done = new ManualResetEventSlim())
			{
				Looper.MainLooper.Post(() =>
				{
					try
					{
						action();
					}
					catch (Exception e)
					{
						error = ExceptionDispatchInfo.Capture(e);
					}
					done.Set();
				});
				done.Wait();
			}
			error?.Throw();
		}
	}

	/// <summary>
	/// Showing a dialog logs its title and message. When QUANTIX_DIALOG_ANSWER names a button, the
	/// user presses it on the UI thread and the dialog closes; with no setting it stays showing.
	/// </summary>
	public class Dialog : Java.Lang.Object
	{
		internal string Text { get; set; }

		internal EventHandler<DialogClickEventArgs> Positive { get; set; }

		internal EventHandler<DialogClickEventArgs> Negative { get; set; }

		public bool IsShowing { get; private set; }

		public void Show()
		{
			Android.Util.Log.Debug("Dialog", Text);
			IsShowing = true;
			var answer = Android.StandIn.Setting("QUANTIX_DIALOG_ANSWER");
			var button = answer == "positive" ? Positive : answer == "negative" ? Negative : null;
			if (answer == "positive" || answer == "negative")
			{
				Looper.MainLooper.Post(() =>
				{
					IsShowing = false;
					Android.Util.Log.Debug("Dialog", "answered " + answer);
					button?.Invoke(this, new DialogClickEventArgs());
				});
			}
		}
	}

	public class AlertDialog : Dialog
	{
		public class Builder : Java.Lang.Object
		{
			private readonly AlertDialog dialog = new AlertDialog();
			private string title;
			private string message;

			public Builder(Context context)
			{
			}

			public Builder SetTitle(string title)
			{
				this.title = title;
				return this;
			}

			public Builder SetTitle(int titleId)
			{
				return SetTitle(Resources.GetString(titleId));
			}

			public Builder SetMessage(string message)
			{
				this.message = message;
				return this;
			}

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.Positive = handler;
				return this;
			}

			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler)
			{
				return SetPositiveButton(Resources.GetString(textId), handler);
			}

			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.Negative = handler;
				return this;
			}

			public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler)
			{
				return SetNegativeButton(Resources.GetString(textId), handler);
			}

			public Builder SetCancelable(bool cancelable)
			{
				return this;
			}

			public AlertDialog Create()
			{
				dialog.Text = title + ": " + message;
				return dialog;
			}
		}
	}

	/// <summary>
	/// The memory of this machine, as the runtime sees it.
	/// </summary>
	public sealed class ActivityManager : Java.Lang.Object
	{
		internal static readonly ActivityManager Instance = new ActivityManager();

		public void GetMemoryInfo(MemoryInfo outInfo)
		{
			var info = GC.GetGCMemoryInfo();
			outInfo.TotalMem = info.TotalAvailableMemoryBytes;
			outInfo.AvailMem = info.TotalAvailableMemoryBytes - info.MemoryLoadBytes;
			outInfo.LowMemory = info.MemoryLoadBytes >= info.HighMemoryLoadThresholdBytes;
		}

		public class MemoryInfo : Java.Lang.Object
		{
			public long TotalMem { get; internal set; }

			public long AvailMem { get; internal set; }

			public bool LowMemory { get; internal set; }
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }

		public LaunchMode LaunchMode { get; set; }

		public string Theme { get; set; }

		public ConfigChanges ConfigurationChanges { get; set; }

		public bool MainLauncher { get; set; }

		public string Icon { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class UsesLibraryAttribute : Attribute
	{
		public UsesLibraryAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public bool Required { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions)
		{
			Actions = actions;
		}

		public string[] Actions { get; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class MetaDataAttribute : Attribute
	{
		public MetaDataAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public string Resource { get; set; }
	}

	[Flags]
	public enum PendingIntentFlags
	{
	}

	/// <summary>
	/// A broadcast to be sent later on the caller's behalf.
	/// </summary>
	public sealed class PendingIntent : Java.Lang.Object
	{
		private PendingIntent(Intent intent)
		{
			Intent = intent;
		}

		internal Intent Intent { get; }

		public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
		{
			return new PendingIntent(intent);
		}
	}
}

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string AccessLocationExtraCommands = "android.permission.ACCESS_LOCATION_EXTRA_COMMANDS";
			public const string ManageDocuments = "android.permission.MANAGE_DOCUMENTS";
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
			public const string AccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
			public const string AccessWifiState = "android.permission.ACCESS_WIFI_STATE";
			public const string ChangeNetworkState = "android.permission.CHANGE_NETWORK_STATE";
			public const string WakeLock = "android.permission.WAKE_LOCK";
			public const string ChangeWifiMulticastState = "android.permission.CHANGE_WIFI_MULTICAST_STATE";
			public const string Internet = "android.permission.INTERNET";
		}
	}
}

namespace Android.Provider
{
	public static class Settings
	{
		public const string ActionManageWriteSettings = "android.settings.action.MANAGE_WRITE_SETTINGS";
		public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";

		/// <summary>
		/// The app may write the system settings when the user has granted its permissions.
		/// </summary>
		public static class System
		{
			public static bool CanWrite(Context context)
			{
				return Android.StandIn.Setting("QUANTIX_PERMISSIONS") == "granted";
			}
		}
	}
}
