// Stand-in for Mono.Android: Android.Content (Context with its system services, broadcast receivers, the
// app's strings and permissions, Intent, IntentFilter, BroadcastReceiver, ContentResolver over file://
// URIs), Android.Content.PM (the package manager, which reads the app's manifest) and Android.Content.Res
// (the app's resources, read from the files that ship with it: Resources/ and
// Properties/AndroidManifest.xml beside the program, named by the ids of the app's Resource class).
// The user's answer to the app's permissions is the setting QUANTIX_PERMISSIONS ("granted" or
// "denied"); with no setting none is granted and nobody answers a request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Hardware;
using Android.Hardware.Usb;
using Android.Locations;
using Android.OS;

namespace Android.Content
{
	/// <summary>
	/// Every context shares the one set of system services and registered receivers of the process.
	/// </summary>
	public class Context : Java.Lang.Object
	{
		public const string LocationService = "location";
		public const string SensorService = "sensor";
		public const string UsbService = "usb";
		public const string PowerService = "power";
		public const string ActivityService = "activity";

		private static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();

		public Resources Resources
		{
			get { return Resources.Instance; }
		}

		public ContentResolver ContentResolver
		{
			get { return ContentResolver.Instance; }
		}

		public Context ApplicationContext
		{
			get { return Android.App.Application.Context; }
		}

		public string PackageName
		{
			get { return Resources.Manifest.Root.Attribute("package").Value; }
		}

		public PackageManager PackageManager
		{
			get { return PackageManager.Instance; }
		}

		public string GetString(int resId)
		{
			return Resources.GetString(resId);
		}

		public Permission CheckSelfPermission(string permission)
		{
			return Android.StandIn.Setting("QUANTIX_PERMISSIONS") == "granted" ? Permission.Granted : Permission.Denied;
		}

		/// <summary>
		/// Nothing but the app runs here, so another activity is only logged.
		/// </summary>
		public void StartActivity(Intent intent)
		{
			Android.Util.Log.Debug("Context", "StartActivity " + intent.Action + " " + intent.Data);
		}

		public void GrantUriPermission(string toPackage, Android.Net.Uri uri, ActivityFlags modeFlags)
		{
		}

		public object GetSystemService(string name)
		{
			switch (name)
			{
				case LocationService:
					return LocationManager.Instance;
				case SensorService:
					return SensorManager.Instance;
				case UsbService:
					return UsbManager.Instance;
				case PowerService:
					return PowerManager.Instance;
				case ActivityService:
					return Android.App.ActivityManager.Instance;
				default:
					return null;
			}
		}

		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			lock (receivers)
			{
				receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
			}
			return null;
		}

		public void UnregisterReceiver(BroadcastReceiver receiver)
		{
			lock (receivers)
			{
				receivers.RemoveAll(entry => entry.Key == receiver);
			}
		}

		/// <summary>
		/// Hands the intent to each receiver registered for its action, on the UI thread.
		/// </summary>
		internal static void SendBroadcast(Intent intent)
		{
			List<BroadcastReceiver> targets;
			lock (receivers)
			{
				targets = receivers.Where(entry => entry.Value.Actions.Contains(intent.Action)).Select(entry => entry.Key).ToList();
			}
			foreach (var receiver in targets)
			{
				Looper.MainLooper.Post(() => receiver.OnReceive(Android.App.Application.Context, intent));
			}
		}
	}

	[Flags]
	public enum ActivityFlags
	{
		GrantReadUriPermission = 1,
		GrantWriteUriPermission = 2,
		GrantPersistableUriPermission = 64,
		GrantPrefixUriPermission = 128
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BroadcastReceiverAttribute : Attribute
	{
		public bool Enabled { get; set; }

		public bool Exported { get; set; }

		public string Permission { get; set; }
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";

		private readonly Dictionary<string, object> extras = new Dictionary<string, object>();

		public Intent()
		{
		}

		public Intent(string action)
		{
			Action = action;
		}

		public string Action { get; private set; }

		public Android.Net.Uri Data { get; private set; }

		public ActivityFlags Flags { get; set; }

		public Intent SetAction(string action)
		{
			Action = action;
			return this;
		}

		public Intent SetData(Android.Net.Uri data)
		{
			Data = data;
			return this;
		}

		public Intent AddFlags(ActivityFlags flags)
		{
			Flags |= flags;
			return this;
		}

		public IParcelable GetParcelableExtra(string name)
		{
			return extras.TryGetValue(name, out var value) ? value as IParcelable : null;
		}

		public bool GetBooleanExtra(string name, bool defaultValue)
		{
			return extras.TryGetValue(name, out var value) && value is bool flag ? flag : defaultValue;
		}

		internal Intent PutExtra(string name, object value)
		{
			extras[name] = value;
			return this;
		}
	}

	public class IntentFilter : Java.Lang.Object
	{
		internal List<string> Actions { get; } = new List<string>();

		public void AddAction(string action)
		{
			Actions.Add(action);
		}
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	public class DialogClickEventArgs : EventArgs
	{
	}

	public sealed class UriPermission : Java.Lang.Object
	{
		internal UriPermission(Android.Net.Uri uri)
		{
			Uri = uri;
		}

		public Android.Net.Uri Uri { get; }
	}

	/// <summary>
	/// Opens the documents of file:// URIs, which is what the stand-in's document trees hold.
	/// </summary>
	public sealed class ContentResolver : Java.Lang.Object
	{
		internal static readonly ContentResolver Instance = new ContentResolver();
		private readonly List<UriPermission> persisted = new List<UriPermission>();

		/// <summary>
		/// Grants the app keeps; none are given to other apps.
		/// </summary>
		public IList<UriPermission> PersistedUriPermissions
		{
			get { lock (persisted) return persisted.ToList(); }
		}

		public IList<UriPermission> OutgoingPersistedUriPermissions
		{
			get { return new List<UriPermission>(); }
		}

		public void TakePersistableUriPermission(Android.Net.Uri uri, ActivityFlags modeFlags)
		{
			lock (persisted) persisted.Add(new UriPermission(uri));
		}

		public Stream OpenInputStream(Android.Net.Uri uri)
		{
			return File.OpenRead(uri.LocalPath);
		}

		/// <summary>
		/// Modes as on Android: "wa" appends, "rw" writes over an existing document, "rwt" truncates
		/// it first, any other ("w", "wt") truncates or creates it.
		/// </summary>
		public Stream OpenOutputStream(Android.Net.Uri uri, string mode)
		{
			switch (mode)
			{
				case "wa":
					return new FileStream(uri.LocalPath, FileMode.Append, FileAccess.Write);
				case "rw":
					return new FileStream(uri.LocalPath, FileMode.Open, FileAccess.ReadWrite);
				case "rwt":
					return new FileStream(uri.LocalPath, FileMode.Truncate, FileAccess.ReadWrite);
				default:
					return new FileStream(uri.LocalPath, FileMode.Create, FileAccess.Write);
			}
		}
	}
}

namespace Android.Content.PM
{
	public enum Permission
	{
		Granted = 0,
		Denied = -1
	}

	public enum LaunchMode
	{
		SingleTask = 2
	}

	[Flags]
	public enum ConfigChanges
	{
		Orientation = 128,
		ScreenSize = 1024,
		SmallestScreenSize = 2048
	}

	public enum ScreenOrientation
	{
		Unspecified = -1,
		Portrait = 1,
		FullUser = 13
	}

	[Flags]
	public enum PackageInfoFlags
	{
	}

	public sealed class PackageInfo : Java.Lang.Object
	{
		public string VersionName { get; internal set; }
	}

	/// <summary>
	/// Knows the one app, from its manifest.
	/// </summary>
	public sealed class PackageManager : Java.Lang.Object
	{
		internal static readonly PackageManager Instance = new PackageManager();

		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			var manifest = Resources.Manifest.Root;
			if (manifest.Attribute("package").Value != packageName)
			{
				throw new ArgumentException("Package not found: " + packageName);
			}
			return new PackageInfo { VersionName = manifest.Attribute(Resources.AndroidNamespace + "versionName")?.Value };
		}
	}
}

namespace Android.Content.Res
{
	using System.Reflection;
	using System.Xml.Linq;
	using Android.Content.PM;

	public enum Orientation
	{
		Undefined = 0,
		Portrait = 1,
		Landscape = 2
	}

	/// <summary>
	/// The device is held as the setting QUANTIX_ORIENTATION says ("portrait" or "landscape"; with no
	/// setting, portrait); an activity that asks for portrait is shown in portrait.
	/// </summary>
	public class Configuration : Java.Lang.Object
	{
		public Orientation Orientation
		{
			get
			{
				return Android.App.Activity.Requested == ScreenOrientation.Portrait || Android.StandIn.Setting("QUANTIX_ORIENTATION") != "landscape" ? Orientation.Portrait : Orientation.Landscape;
			}
		}
	}

	/// <summary>
	/// The display of the stand-in device: 1280 x 800 pixels at density 1. The app's resources are the
	/// files under Resources/ beside the program, found by the names that the app's Resource class
	/// (that of the running activity's namespace) gives their ids.
	/// </summary>
	public class Resources : Java.Lang.Object
	{
		internal static readonly XNamespace AndroidNamespace = "http://schemas.android.com/apk/res/android";
		internal static readonly Resources Instance = new Resources();
		private static readonly Lazy<XDocument> strings = new Lazy<XDocument>(() => Load("Resources/values/strings.xml"));
		private static readonly Lazy<XDocument> manifest = new Lazy<XDocument>(() => Load("Properties/AndroidManifest.xml"));

		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics { WidthPixels = 1280, HeightPixels = 800, Density = 1 };

		public Configuration Configuration { get; } = new Configuration();

		/// <summary>
		/// The generated resource class of the app.
		/// </summary>
		internal static Type App { get; set; }

		internal static XDocument Manifest
		{
			get { return manifest.Value; }
		}

		internal static XDocument Load(string file)
		{
			return XDocument.Load(Path.Combine(AppContext.BaseDirectory, file));
		}

		/// <summary>
		/// The name of the resource of the kind (String, Layout, Id) with that id.
		/// </summary>
		internal static string Name(string kind, int id)
		{
			var field = App?.GetNestedType(kind)?.GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id);
			return field?.Name ?? throw new ArgumentException("No " + kind + " resource with id " + id);
		}

		/// <summary>
		/// The id of the named resource of the kind.
		/// </summary>
		internal static int Id(string kind, string name)
		{
			return (int)App.GetNestedType(kind).GetField(name).GetValue(null);
		}

		internal static string GetString(int id)
		{
			var name = Name("String", id);
			return strings.Value.Root.Elements("string").FirstOrDefault(e => (string)e.Attribute("name") == name)?.Value ?? throw new ArgumentException("No string " + name + " in strings.xml");
		}
	}
}
