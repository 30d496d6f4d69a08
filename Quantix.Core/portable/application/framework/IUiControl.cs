using System;

namespace com.ixberel.portable.application.framework
{
    /// <summary>
    /// A positioned, dockable panel (a web view) that shows an application's page.
    /// </summary>
    public interface IUiControl
    {
        bool Visible { get; set; }

        EnumDock Dock { get; set; }

        int Width { get; set; }

        int Height { get; set; }

        int Top { get; set; }

        int Left { get; set; }

        int ParentHeight { get; }

        int ParentWidth { get; }

        Uri Url { get; set; }

        void BringToTop();

        void SendToBottom();
    }
}
