// Stand-in for Mono.Android: Android.App (the application context, Activity.RunOnUiThread, alert dialogs,
// which log their text, and PendingIntent for broadcasts).
using System;
using Android.Content;
using Android.OS;

namespace Android.App
{
	public class Application : Context
	{
		public static Context Context { get; } = new Application();
	}

	public class Activity : Context
	{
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
	/// Nobody answers a dialog here: showing one logs its title and message.
	/// </summary>
	public class Dialog : Java.Lang.Object
	{
		internal string Text { get; set; }

		public void Show()
		{
			Android.Util.Log.Debug("Dialog", Text);
		}
	}

	public class AlertDialog : Dialog
	{
		public class Builder : Java.Lang.Object
		{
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

			public Builder SetMessage(string message)
			{
				this.message = message;
				return this;
			}

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				return this;
			}

			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				return this;
			}

			public Builder SetCancelable(bool cancelable)
			{
				return this;
			}

			public AlertDialog Create()
			{
				return new AlertDialog { Text = title + ": " + message };
			}
		}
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
