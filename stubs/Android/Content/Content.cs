// Stand-in for Mono.Android: Android.Content (Context with its system services and broadcast receivers,
// Intent, IntentFilter, BroadcastReceiver, ContentResolver over file:// URIs) and Android.Content.Res.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

		private static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();

		public Resources Resources
		{
			get { return Resources.Instance; }
		}

		public ContentResolver ContentResolver
		{
			get { return ContentResolver.Instance; }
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

	public class Intent : Java.Lang.Object
	{
		private readonly Dictionary<string, object> extras = new Dictionary<string, object>();

		public Intent(string action)
		{
			Action = action;
		}

		public string Action { get; }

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

	/// <summary>
	/// Opens the documents of file:// URIs, which is what the stand-in's document trees hold.
	/// </summary>
	public sealed class ContentResolver : Java.Lang.Object
	{
		internal static readonly ContentResolver Instance = new ContentResolver();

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

namespace Android.Content.Res
{
	/// <summary>
	/// The display of the stand-in device: 1280 x 800 pixels at density 1.
	/// </summary>
	public class Resources : Java.Lang.Object
	{
		internal static readonly Resources Instance = new Resources();

		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics { WidthPixels = 1280, HeightPixels = 800, Density = 1 };
	}
}
