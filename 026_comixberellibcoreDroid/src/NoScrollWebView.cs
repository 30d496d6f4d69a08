using Android.Content;
using Android.Webkit;

namespace com.ixberel.lib.core.Droid
{
    /// <summary>
    /// The web view of a panel whose page fits it: no scrolling, scroll bars or zoom. Like
    /// <see cref="ScrollWebView"/> it runs JavaScript with DOM storage and has its own
    /// <see cref="AVWebChromeClient"/>; subscribe to its jsAlert to receive script dialogs.
    /// </summary>
    public class NoScrollWebView : WebView
    {
        AVWebChromeClient avWebChromeClient;

        public NoScrollWebView(Context context) : base(context)
        {
            Settings.JavaScriptEnabled = true;
            Settings.SetSupportZoom(false);
            SetScrollContainer(false);
            VerticalScrollBarEnabled = false;
            HorizontalScrollBarEnabled = false;
            Settings.DomStorageEnabled = true;

            avWebChromeClient = new AVWebChromeClient();
            SetWebChromeClient(avWebChromeClient);
        }

        public AVWebChromeClient WebChromeClient
        {
            get
            {
                return avWebChromeClient;
            }
        }
    }
}
