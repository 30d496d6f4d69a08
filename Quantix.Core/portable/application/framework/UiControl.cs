/*
 * An Android panel that holds either a NoScrollWebView or a black "Dummy Video" placeholder. Its
 * size, position, dock mode, visibility and URL are set through properties. Each setter stores the
 * value, then, once Init has set a parent, sends the view change to the UI thread through the
 * activity; before Init, values are only stored, and Init applies width, height and visibility.
 * Changes to position and dock mode make the owning HostDevice lay out all panels again.
 * JavaScript alerts from the web view are shown as dialogs on the main looper, and OnAppClosing
 * drops the panel's references.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using com.ixberel.lib.core.Droid;
using Exception = System.Exception;
using InvalidOperationException = System.InvalidOperationException;
using IDisposable = System.IDisposable;
using EventArgs = System.EventArgs;
using Math = System.Math;
using Action = System.Action;
using EventHandler = System.EventHandler;
using Uri = System.Uri;

namespace com.ixberel.portable.application.framework
{
    public class UiControl: IUiControl
    {
        private EnumDock dock;
        private int height;
        private int left;
        private int top;
        private Uri url;
        private bool visible;
        private int width;
        private Activity activity;
        private NoScrollWebView webView;
        private Handler handler;

        /// <summary>
        /// A caller passing a type gets this overload; CommonInit runs first so the handler and
        /// hidden state exist before Type is set.
        /// </summary>
        public UiControl(UIControlType controlType = UIControlType.WebView)
        {
            CommonInit();
            Type = controlType;
        }


        /// <summary>
        /// A call with no arguments binds here rather than to the optional-parameter overload; both
        /// make a WebView.
        /// </summary>
        public UiControl()
        {
            CommonInit();
            Type = UIControlType.WebView;
        }

        /// <summary>
        /// Once ParentViewGroup is cleared, every setter only stores its value. webView is kept so
        /// its alert hook can be removed, and the chrome client no longer calls into this object.
        /// </summary>
        public void OnAppClosing()
        {
            activity = null;
            NativeView = null;
            ParentViewGroup = null;
            HostDevice = null;
            if (webView != null)
            {
                webView.WebChromeClient.jsAlert -= JavascriptAlertHandler;
            }
        }

        public View NativeView { get; set; }


        /// <summary>
        /// Set only by Init and cleared by OnAppClosing; the setters use it as the "attached" test,
        /// and HostDevice.Init uses it to skip panels already placed.
        /// </summary>
        public ViewGroup ParentViewGroup { get; private set; }


        /// <summary>
        /// Always stored, but SetTop applies it only while the dock mode is NONE.
        /// </summary>
        public int Top {
            get { return top; }
            set {
                top = value;
                SetTopThreadSafe();
            }
        }


        public IHostDevice HostDevice { get; private set; }


        public EnumDock Dock
        {
            get { return dock; }
            set {
                dock = value;
                SetDockModeThreadSafe();
            }
        }


        /// <summary>
        /// Starts false, so a new panel is Gone until this is set to true.
        /// </summary>
        public bool Visible {
            get { return visible; }
            set {
                visible = value;
                if (ParentViewGroup != null)
                {
                    activity?.RunOnUiThread(SetNewVisibility);
                }
            }
        }


        /// <summary>
        /// 0 before attachment; after that it is the parent's measured height, which is also 0
        /// before the first layout pass.
        /// </summary>
        public int ParentHeight
        {
            get { return ParentViewGroup?.Height ?? 0; }
        }


        /// <summary>
        /// Positions are relative to the parent, so the parent's screen offset is reported as 0.
        /// </summary>
        public int ParentScreenLeft
        {
            get { return 0; }
        }


        public int ParentScreenTop
        {
            get { return 0; }
        }


        public int ParentWidth
        {
            get { return ParentViewGroup?.Width ?? 0; }
        }


        public Uri Url {
            get { return url; }
            set {
                url = value;
                if (ParentViewGroup != null)
                {
                    activity?.RunOnUiThread(SetUrl);
                }
            }
        }


        /// <summary>
        /// Runs on the UI thread; has no effect before Init.
        /// </summary>
        public void BringToTop()
        {
            if (ParentViewGroup != null)
            {
                activity?.RunOnUiThread(BringToFront);
            }
        }


        public void SendToBottom()
        {
            if (ParentViewGroup != null)
            {
                activity?.RunOnUiThread(SendToBack);
            }
        }


        /// <summary>
        /// Does nothing here, since ParentScreenLeft and ParentScreenTop are fixed at 0.
        /// </summary>
        public void SetParentScreenPosition(int parentLeft, int parentTop)
        {
        }


        /// <summary>
        /// Creates views directly, so it must be called on the UI thread. The native view starts
        /// with FrameLayout parameters taken from the stored width and height, which are 0x0 if
        /// these were never set.
        /// </summary>
        public void Init(ViewGroup parentViewGroup, IHostDevice hostDevice, Activity activity)
        {
            this.ParentViewGroup = parentViewGroup;
            HostDevice = hostDevice;
            this.activity = activity;
            switch (Type)
            {
                case UIControlType.WebView:
                    // Built on the application context; the activity is used only for UI-thread
                    // calls and dialogs.
                    webView = new NoScrollWebView(Android.App.Application.Context);
                    webView.WebChromeClient.jsAlert += JavascriptAlertHandler;
                    NativeView = webView;
                    break;
                case UIControlType.DummyVideo:
                    FrameLayout parentFrameLayout = new FrameLayout(Android.App.Application.Context);
                    TextView videoText = new TextView(Android.App.Application.Context)
                    {
                        Text = "Dummy Video",
                        Gravity = GravityFlags.Center,
                        TextSize = 24
                    };
                    // Black text fills the whole frame because its layout parameters are
                    // MatchParent in both directions.
                    videoText.SetBackgroundColor(Android.Graphics.Color.Black);
                    FrameLayout.LayoutParams videoTextParams = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                    videoText.LayoutParameters = videoTextParams;
                    parentFrameLayout.AddView(videoText);
                    NativeView = parentFrameLayout;
                    break;
            }

            var layoutParams = new FrameLayout.LayoutParams(width, height);
            NativeView.LayoutParameters = layoutParams;

            // Applies the stored visibility at once, since setting Visible before Init queued
            // nothing.
            SetNewVisibility();
        }


        public int Width {
            get { return width; }
            set {
                width = value;
                SetWidthThreadSafe();
            }
        }


        public int Height {
            get { return height; }
            set {
                height = value;
                SetHeightThreadSafe();
            }
        }


        public int Left {
            get { return left; }
            set {
                left = value;
                SetLeftThreadSafe();
            }
        }


        /// <summary>
        /// Only code in the same assembly can change the type after construction; Init reads it
        /// once to choose the view.
        /// </summary>
        public UIControlType Type { get; internal set; }


        /// <summary>
        /// Posted to the main looper because the dialog must be built on the UI thread. "Confirm"
        /// gets Yes and Cancel, which confirm or cancel the JavaScript result; every other type
        /// gets a single OK that cancels it. The dialog cannot be dismissed without a button, so
        /// the result is always answered. It needs activity to still be set.
        /// </summary>
        private void JavascriptAlertHandler(string type, string message, JsResult jsResult)
        {
            handler.Post(() =>
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(type);
                builder.SetMessage(message);
                if (type == "Confirm")
                {
                    builder.SetPositiveButton("Yes", (senderAlert, args) =>
                    {jsResult.Confirm();});
                    builder.SetNegativeButton("Cancel", (senderAlert, args) =>
                    {jsResult.Cancel();});
                } else
                {
                    builder.SetNegativeButton("OK", (senderAlert, args) =>
                    { jsResult.Cancel(); });
                }

                builder.SetCancelable(false);
                builder.Create().Show();
            });
        }

        /// <summary>
        /// Without a parent or an activity nothing is queued; the stored value is applied only by a
        /// later Init (width and height) or a later layout.
        /// </summary>
        private void SetTopThreadSafe()
        {
            if (ParentViewGroup != null)
            {
                activity?.RunOnUiThread(SetTop);
            }
        }


        private void SetWidthThreadSafe()
        {
            if (ParentViewGroup != null)
            {
                activity?.RunOnUiThread(SetWidth);
            }
        }


        private void SetHeightThreadSafe()
        {
            if (ParentViewGroup != null)
            {
                activity?.RunOnUiThread(SetHeight);
            }
        }


        private void SetLeftThreadSafe()
        {
            if (ParentViewGroup != null)
            {
                activity?.RunOnUiThread(SetLeft);
            }
        }


        private void SetDockModeThreadSafe()
        {
            if (ParentViewGroup != null)
            {
                activity?.RunOnUiThread(SetDockMode);
            }
        }


        /// <summary>
        /// The handler is tied to the main looper whichever thread builds the control.
        /// </summary>
        protected void CommonInit()
        {
            visible = false;
            handler = new Handler(Looper.MainLooper);
        }


        /// <summary>
        /// Only a WebView loads URLs; OriginalString passes the URL text as it was given.
        /// </summary>
        private void SetUrl()
        {
            if (Type == UIControlType.WebView)
            {
                ((WebView) NativeView).LoadUrl(url.OriginalString);
            }
        }


        /// <summary>
        /// Clamped to 0..parent width: with a parent 800 wide, 1000 becomes 800 and -5 becomes 0.
        /// Before the parent's first layout, its width is 0.
        /// </summary>
        private void SetWidth()
        {
            int newWidth = Math.Max(0, Math.Min(ParentViewGroup.Width, width));
            NativeView.LayoutParameters.Width = newWidth;
            // Parameters changed in place take effect only at a layout pass, which is asked for.
            NativeView.RequestLayout();
        }


        private void SetHeight()
        {
            int newHeight = Math.Max(0, Math.Min(ParentViewGroup.Height, height));
            NativeView.LayoutParameters.Height = newHeight;
            NativeView.RequestLayout();
        }


        /// <summary>
        /// Copies the current parameters with a new left margin clamped to 0..parent width, then
        /// lays out all panels again.
        /// </summary>
        private void SetLeft()
        {
            if (dock == EnumDock.NONE)
            {
                int newLeft = Math.Max(0, Math.Min(left, ParentViewGroup.Width));
                FrameLayout.LayoutParams layoutParams =
                    new FrameLayout.LayoutParams(NativeView.LayoutParameters) {LeftMargin = newLeft};
                NativeView.LayoutParameters = layoutParams;
                ((HostDevice) HostDevice).ArrangeUiControlsForDockingChange();
            }
        }


        /// <summary>
        /// Same as SetLeft, for the top margin, clamped to 0..parent height.
        /// </summary>
        protected void SetTop()
        {
            if (dock == EnumDock.NONE)
            {
                int newTop = Math.Max(0, Math.Min(top, ParentViewGroup.Height));
                FrameLayout.LayoutParams layoutParams =
                    new FrameLayout.LayoutParams(NativeView.LayoutParameters) {TopMargin = newTop};
                NativeView.LayoutParameters = layoutParams;
                ((HostDevice) HostDevice).ArrangeUiControlsForDockingChange();
            }
        }


        /// <summary>
        /// Moves the view to the end of the parent's child list, so it is drawn last.
        /// </summary>
        private void BringToFront()
        {
            NativeView.BringToFront();
        }


        private void SendToBack()
        {
            // Moves every other child to the front in turn, which leaves this view at the back
            // without removing it. The children are listed first, since each move reorders them.
            int count = ParentViewGroup.ChildCount;
            View[] children = new View[count];
            for (int i = 0; i < count; i++)
            {
                children[i] = ParentViewGroup.GetChildAt(i);
            }
            foreach (View view in children)
            {
                if (view != NativeView)
                {
                    view.BringToFront();
                }
            }
        }


        /// <summary>
        /// Gone rather than Invisible, so a hidden panel takes no space in the layout.
        /// </summary>
        private void SetNewVisibility()
        {
            NativeView.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }


        /// <summary>
        /// Lays out every panel again, not just this one, because dock sizes change the inner area
        /// used by the others.
        /// </summary>
        private void SetDockMode()
        {
            ((HostDevice) HostDevice).ArrangeUiControlsForDockingChange();
        }
    }
}
