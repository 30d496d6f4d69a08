// Stand-in for Mono.Android: Android.OS (the main looper as one UI thread that runs posted work in
// order, Handler, Bundle, IParcelable, Process, Environment, Build, PowerManager) and Android.Util (Log,
// DisplayMetrics).
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.OS
{
	public sealed class Looper : Java.Lang.Object
	{
		private static readonly Lazy<Looper> mainLooper = new Lazy<Looper>(() => new Looper());
		private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		private readonly Thread thread;

		private Looper()
		{
			thread = new Thread(Loop) { IsBackground = true, Name = "UI thread" };
			thread.Start();
		}

		public static Looper MainLooper
		{
			get { return mainLooper.Value; }
		}

		internal bool IsCurrentThread
		{
			get { return Thread.CurrentThread == thread; }
		}

		internal void Post(Action action)
		{
			queue.Add(action);
		}

		/// <summary>
		/// Work that throws is logged and the loop goes on with the next.
		/// </summary>
		private void Loop()
		{
			foreach (var action in queue.GetConsumingEnumerable())
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					Android.Util.Log.Debug("Looper", e.ToString());
				}
			}
		}
	}

	public class Handler : Java.Lang.Object
	{
		private readonly Looper looper;

		public Handler(Looper looper)
		{
			this.looper = looper;
		}

		public bool Post(Action action)
		{
			looper.Post(action);
			return true;
		}

		public bool Post(Java.Lang.IRunnable runnable)
		{
			return Post(runnable.Run);
		}

		public bool PostDelayed(Action action, long delayMillis)
		{
			System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(task => looper.Post(action));
			return true;
		}
	}

	public enum BuildVersionCodes
	{
		P = 28
	}

	/// <summary>
	/// The stand-in device runs Android 9.
	/// </summary>
	public static class Build
	{
		public static class VERSION
		{
			public static BuildVersionCodes SdkInt
			{
				get { return BuildVersionCodes.P; }
			}
		}
	}

	/// <summary>
	/// The app is exempt from battery optimisation when the user has granted its permissions
	/// (QUANTIX_PERMISSIONS is "granted").
	/// </summary>
	public sealed class PowerManager : Java.Lang.Object
	{
		internal static readonly PowerManager Instance = new PowerManager();

		public bool IsIgnoringBatteryOptimizations(string packageName)
		{
			return Android.StandIn.Setting("QUANTIX_PERMISSIONS") == "granted";
		}
	}

	public class Bundle : Java.Lang.Object
	{
	}

	public interface IParcelable
	{
	}

	public static class Process
	{
		public static int MyPid()
		{
			return System.Environment.ProcessId;
		}
	}

	/// <summary>
	/// The primary external storage is the built-in one, at its usual path.
	/// </summary>
	public static class Environment
	{
		public static Java.IO.File ExternalStorageDirectory { get; } = new Java.IO.File("/storage/emulated/0");

		public static bool IsExternalStorageRemovable
		{
			get { return false; }
		}
	}
}

namespace Android.Util
{
	public interface IAttributeSet
	{
	}

	/// <summary>
	/// Writes to standard output, as logcat would show it.
	/// </summary>
	public static class Log
	{
		public static int Debug(string tag, string msg)
		{
			Console.WriteLine("D/" + tag + ": " + msg);
			return 0;
		}
	}

	public class DisplayMetrics : Java.Lang.Object
	{
		public int WidthPixels { get; internal set; }

		public int HeightPixels { get; internal set; }

		public float Density { get; internal set; }
	}
}
