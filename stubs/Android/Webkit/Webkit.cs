// Stand-in for Mono.Android: Android.Webkit. A web view fetches the page it loads over HTTP and logs the
// status; it renders nothing and runs no script, so its chrome client is never asked for a dialog.
using System;
using System.Net.Http;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Webkit
{
	/// <summary>
	/// Each LoadUrl sends one GET through a shared HttpClient and logs the URL with the status code
	/// or the base exception's message; unlike Android, settings and the chrome client change
	/// nothing here.
	/// </summary>
	public class WebView : ViewGroup
	{
		private static readonly HttpClient httpClient = new HttpClient();

		public WebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public WebView(Context context) : base(context)
		{
		}

		public WebView(Context context, IAttributeSet attrs) : base(context)
		{
		}

		public WebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context)
		{
		}

		public WebView(Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base(context)
		{
		}

		public WebView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context)
		{
		}

		public WebSettings Settings { get; } = new WebSettings();

		public void SetWebChromeClient(WebChromeClient client)
		{
		}

		public void LoadUrl(string url)
		{
			httpClient.GetAsync(url).ContinueWith(task => Log.Debug("WebView", url + ": " +
				(task.IsFaulted ? task.Exception.GetBaseException().Message : ((int)task.Result.StatusCode).ToString())));
		}
	}

	public class WebSettings : Java.Lang.Object
	{
		public bool JavaScriptEnabled { get; set; }

		public bool DomStorageEnabled { get; set; }

		public void SetSupportZoom(bool support)
		{
		}
	}

	public class WebChromeClient : Java.Lang.Object
	{
		public virtual bool OnJsAlert(WebView view, string url, string message, JsResult result)
		{
			return false;
		}

		public virtual bool OnJsConfirm(WebView view, string url, string message, JsResult result)
		{
			return false;
		}
	}

	public class JsResult : Java.Lang.Object
	{
		public void Confirm()
		{
		}

		public void Cancel()
		{
		}
	}
}
