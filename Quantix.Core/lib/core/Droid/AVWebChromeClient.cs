using Android.Webkit;

namespace com.ixberel.lib.core.Droid
{
    /// <summary>
    /// Used by <see cref="ScrollWebView"/>
    /// </summary>
    /// <param name="type">The Alert type. Alert, Confirm...</param>
    /// <param name="message">The Alert content</param>
    /// <param name="jsResult">Simple class to indicate if an alert has been confirmed or not.</param>
    public delegate void JavascriptAlertHandler(string type, string message, JsResult jsResult);

    public class AVWebChromeClient : WebChromeClient
    {
        public event JavascriptAlertHandler jsAlert;

        /// <summary>
        /// Returning false lets the WebView show its own dialog. Returning true means a jsAlert
        /// handler owns the JsResult and must call Confirm or Cancel, or the page script stays
        /// waiting.
        /// </summary>
        public override bool OnJsAlert(WebView view, string url, string message, JsResult result)
        {
            if(jsAlert == null)
            {
                return false;
            }
            jsAlert?.Invoke("Alert", message, result);
            return true;
        }
        /// <summary>
        /// Same contract as OnJsAlert; the handler's choice decides what the script's confirm()
        /// returns.
        /// </summary>
        public override bool OnJsConfirm(WebView view, string url, string message, JsResult result)
        {
            if (jsAlert == null)
            {
                return false;
            }
            jsAlert?.Invoke("Confirm", message, result);
            return true;
        }
    }
}
