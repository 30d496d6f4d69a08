/*
 * Configures a WebView the same way whichever constructor is used. Each constructor calls
 * CommonInit, which turns on JavaScript, zoom support, DOM storage and both scroll bars, then
 * installs an AVWebChromeClient. The client is kept in a field and exposed through
 * WebChromeClient, so callers can subscribe to its jsAlert event and answer page alerts and
 * confirms.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace com.ixberel.lib.core.Droid
{
    public class ScrollWebView : WebView
    {
        AVWebChromeClient avWebChromeClient;

        /// <summary>
        /// Used when a managed wrapper is built for an existing Java object. It also runs
        /// CommonInit, so the settings are applied again and a new chrome client is installed.
        /// </summary>
        public ScrollWebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            CommonInit();
        }
        public ScrollWebView(Context context) : base(context)
        {
            CommonInit();
        }
        public ScrollWebView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            CommonInit();
        }
        public ScrollWebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            CommonInit();
        }
        public ScrollWebView(Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base(context, attrs, defStyleAttr, privateBrowsing)
        {
            CommonInit();
        }
        public ScrollWebView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
            CommonInit();
        }

        public AVWebChromeClient WebChromeClient 
        {
            get 
            {
                return avWebChromeClient;
            }
        }

        private void CommonInit()
        {
            Settings.JavaScriptEnabled = true;
            Settings.SetSupportZoom(true);
            SetScrollContainer(false);
            VerticalScrollBarEnabled = true;
            HorizontalScrollBarEnabled = true;
            Settings.DomStorageEnabled = true;

            avWebChromeClient = new AVWebChromeClient();
            SetWebChromeClient(avWebChromeClient);
        }
    }
}
