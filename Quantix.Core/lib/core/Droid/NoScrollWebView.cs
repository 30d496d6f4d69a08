using Android.Content;

namespace com.ixberel.lib.core.Droid
{
    /// <summary>
    /// The web view of a panel whose page fits it: a <see cref="ScrollWebView"/> without zoom or
    /// scroll bars.
    /// </summary>
    public class NoScrollWebView : ScrollWebView
    {
        public NoScrollWebView(Context context) : base(context)
        {
            Settings.SetSupportZoom(false);
            VerticalScrollBarEnabled = false;
            HorizontalScrollBarEnabled = false;
        }
    }
}
