/*
 * Registers the engineering GUI as an application packaged in an embedded zip resource, with its
 * UI control filling the host and its home page under the base URL.
 */
using System.Reflection;

using com.ixberel.portable.application.framework;

namespace com.ixberel.pgcs.Quantix
{
    public class BoomEngGUIApp : ApplicationBase
    {
        /// <summary>
        /// EngGUIController finds this application by matching home page URLs against this suffix.
        /// </summary>
        public const string ENG_GUI_MAIN_APP_PAGE = "pgcs_eng/pgcs_eng.html";

        public BoomEngGUIApp(ILocale locale, IUiControl uiControl) : base(typeof(BoomEngGUIApp).GetTypeInfo().Assembly, "com.ixberel.pgcs.Quantix.BoomEngGUIApp.zip", null, "av", "pgcs", "quantix", "Boom Eng GUI Main App", "pgcs_eng")
		{
			this.uiControl = uiControl;
            this.uiControl.Dock = EnumDock.FILL;
            this.uiControl.Visible = true;

            HomePageUrl = UrlAttributes.BaseUrl + ENG_GUI_MAIN_APP_PAGE;
        }
    }
}
