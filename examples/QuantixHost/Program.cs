// The start of the Quantix program. It plays the Android host for MainActivity on the Android stand-in:
// create, start, post-create and resume; on Ctrl+C or SIGTERM, pause, stop and destroy (MainActivity then
// ends the process). The outside services' settings that are not set point at the map-services
// replacement, which it starts on 127.0.0.1, serving from the folder given as its argument (by default
// quantix-map-services in the temporary folder).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Android.App;
using com.ixberel.pgcs.Quantix;

namespace QuantixHost
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var mapServices = new MapServices.Server(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "quantix-map-services"));
			mapServices.Start();
			foreach (var setting in mapServices.Settings)
			{
				if (Environment.GetEnvironmentVariable(setting.Key) == null)
				{
					Environment.SetEnvironmentVariable(setting.Key, setting.Value);
				}
			}

			var exit = new ManualResetEventSlim();
			Action<PosixSignalContext> end = context =>
			{
				context.Cancel = true;
				exit.Set();
			};
			using (PosixSignalRegistration.Create(PosixSignal.SIGINT, end))
			using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, end))
			{
				var activity = new MainActivity();
				var instrumentation = new Instrumentation();
				instrumentation.CallActivityOnCreate(activity, null);
				instrumentation.CallActivityOnStart(activity);
				instrumentation.CallActivityOnPostCreate(activity, null);
				instrumentation.CallActivityOnResume(activity);
				exit.Wait();
				instrumentation.CallActivityOnPause(activity);
				instrumentation.CallActivityOnStop(activity);
				instrumentation.CallActivityOnDestroy(activity);
			}
		}
	}
}
