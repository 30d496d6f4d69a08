/*
 * Connects the Android activity to the applications: it attaches each application's panel to a
 * root container, lays the panels out by dock mode, and feeds GPS fixes and accelerometer and
 * magnetometer readings into HostGpsParams and HostGyroParams. Calls must come in order: the
 * constructor captures the application sequence, Init attaches and arranges the views, and
 * InitGpsAndGyros must run before StartLocationUpdates or StartGyroscopeMeasurements, which use
 * the managers, sensors and listener it creates. One nested listener handles both location and
 * sensor callbacks and writes its results back onto this object. UiControl calls back into
 * ArrangeUiControlsForDockingChange whenever a panel's dock mode or position changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Hardware;
using Android.Locations;
using Android.Views;
using Android.Widget;
using com.ixberel.portable;
using Java.Lang;
using Newtonsoft.Json;
using Exception = System.Exception;
using InvalidOperationException = System.InvalidOperationException;
using IDisposable = System.IDisposable;
using EventArgs = System.EventArgs;
using Activity = Android.App.Activity;
using TextView = Android.Widget.TextView;
using View = Android.Views.View;

namespace com.ixberel.portable.application.framework
{
    /// <summary>
    /// With opt-in serialization, only members marked with JsonProperty are written, so screen size
    /// and gyro parameters are serialized and HostGpsParams, which has no attribute here, is not.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class HostDevice: HostDeviceBase
    {
        /// <summary>
        /// Passed to each UiControl, which uses it to send view changes to the UI thread.
        /// </summary>
        protected Activity activity;
        protected IEnumerable<IApplication> applications;
        /// <summary>
        /// Container for all panels; ArrangeUiControlsForDockingChange reads its LayoutParameters,
        /// so it must already have them when Init runs.
        /// </summary>
        protected ViewGroup rootViewGroup;

        public HostDevice(IApplicationManager applicationManager, ILocale locale) : base(locale, applicationManager)
        {
            // Init, layout and closing all walk this same sequence.
            this.applications = ApplicationManager.Applications;
        }


        /// <summary>
        /// Read again from the display metrics on each access, in pixels, so rotation or resizing
        /// shows up without Refresh.
        /// </summary>
        [JsonProperty(PropertyName = "screen_width")]
        public override int ScreenWidth
        {
            get { return GetScreenWidth(); }
        }


        [JsonProperty(PropertyName = "screen_height")]
        public override int ScreenHeight
        {
            get { return GetScreenHeight(); }
        }


        /// <summary>
        /// The listener replaces this object on each fix or provider change; OnStatusChanged and
        /// EnableGps read it, so it must hold a value before a status change arrives.
        /// </summary>
        public override IHostGpsParms HostGpsParams { get; set;  }

        [JsonProperty(PropertyName = "gyro_params")]
        public override IHostGyroParms HostGyroParams { get; set; }


        public override void Refresh()
        {
        }
        

        /// <summary>
        /// Adds views directly, so it must run on the UI thread; it stores the activity and root,
        /// sets the bearing target, attaches unplaced panels, and then lays out every panel.
        /// </summary>
        public void Init(Android.App.Activity activity, ViewGroup rootViewGroup)
        {
            this.activity = activity;
            this.rootViewGroup = rootViewGroup;

            // Fixed target that OnLocationChanged measures the device's bearing to; the
            // coordinates are constants, not read from any source.
            vehicleLocation = new Location("vehicle");
            vehicleLocation.Latitude = 34.23472323;
            vehicleLocation.Longitude = -118.835987234;

            foreach (IApplication application in applications)
            {
                // Panels the activity has placed already keep their place.
                if (application.UiControl != null && ((UiControl) application.UiControl).ParentViewGroup == null)
                {
                    // Init must come first because it creates NativeView and sets ParentViewGroup;
                    // only then does the Url assignment below load the page on the UI thread.
                    UiControl uiControl = (UiControl) application.UiControl;

                    // Create the UI control itself.
                    uiControl.Init(rootViewGroup, this, activity);

                    // Add the native view to our layout.
                    rootViewGroup.AddView(uiControl.NativeView);

                    // Set the accompanying URL for the requested resource.
                    application.UiControl.Url = new Uri("http://localhost:8090" + application.HomePageUrl);
                }
            }

            // Runs over every application, including panels placed earlier, so every view gets
            // layout parameters that match its dock mode.
            ArrangeUiControlsForDockingChange();
        }


        /// <summary>
        /// Both services come from the passed context; GetDefaultSensor returns null on a device
        /// without that sensor.
        /// </summary>
        public void InitGpsAndGyros(Context activity)
        {
            locManager = activity.GetSystemService(Context.LocationService) as LocationManager;
            sensManager = activity.GetSystemService(Context.SensorService) as SensorManager;
            accelerometer = sensManager.GetDefaultSensor(SensorType.Accelerometer);
            magnetometer = sensManager.GetDefaultSensor(SensorType.MagneticField);
            locSensListener = new LocationSensorListener(this);
        }


        /// <summary>
        /// Docking works in two passes. The first pass totals the space each edge takes. The second
        /// gives each native view FrameLayout parameters. Example: root 1000x600, a TOP panel 50
        /// high, a LEFT panel 100 wide and a FILL panel. The TOP panel becomes 900x50 at (100,0),
        /// the LEFT panel 100x600 at (0,0), and the FILL panel 900x550 at (100,50). Side panels
        /// span the full height; top and bottom panels are inset by the side widths.
        /// </summary>
        public void ArrangeUiControlsForDockingChange()
        {
            int leftPadding = 0;
            int rightPadding = 0;
            int topPadding = 0;
            int bottomPadding = 0;
            int innerWidth;
            int innerHeight;
            int top;
            int bottom;
            int left;
            int right;
            // MatchParent is a negative marker, not a size, so it is replaced by the full screen
            // size; any other value is used as given.
            var rootWidth = rootViewGroup.LayoutParameters.Width;
            if (rootWidth == ViewGroup.LayoutParams.MatchParent)
            {
                rootWidth = ScreenWidth;
            }
            var rootHeight = rootViewGroup.LayoutParameters.Height;
            if (rootHeight == ViewGroup.LayoutParams.MatchParent)
            {
                rootHeight = ScreenHeight;
            }


            // Panels on the same edge stack, so their sizes add up; NONE and FILL panels take no
            // edge space.
            foreach (IApplication application in applications)
            {
                if (application.UiControl != null)
                {
                    UiControl uiControl = (UiControl) application.UiControl;
                    switch (uiControl.Dock)
                    {
                        case EnumDock.TOP:
                            topPadding += uiControl.Height;
                            break;
                        case EnumDock.BOTTOM:
                            bottomPadding += uiControl.Height;
                            break;
                        case EnumDock.LEFT:
                            leftPadding += uiControl.Width;
                            break;
                        case EnumDock.RIGHT:
                            rightPadding += uiControl.Width;
                            break;

                    }
                }
            }

            // What remains between the docked edges; TOP, BOTTOM and FILL panels are sized from
            // these values.
            innerWidth = rootWidth - leftPadding - rightPadding;
            innerHeight = rootHeight - topPadding - bottomPadding;


            // Running offsets per edge, so panels on one edge follow the application order, the
            // first one sitting against the edge.
            top = 0;
            bottom = 0;
            left = 0;
            right = 0;
            foreach (IApplication application in applications)
            {
                if (application.UiControl != null)
                {
                    UiControl uiControl = (UiControl) application.UiControl;
                    View view = uiControl.NativeView;
                    switch (uiControl.Dock)
                    {
                        // Free placement: the panel's own Left and Top become margins, and
                        // NoGravity makes them count from the top-left corner.
                        case EnumDock.NONE:
                            FrameLayout.LayoutParams customLayoutParams = new FrameLayout.LayoutParams(uiControl.Width,
                                uiControl.Height) {Gravity = GravityFlags.NoGravity};

                            customLayoutParams.LeftMargin = uiControl.Left;
                            customLayoutParams.TopMargin = uiControl.Top;
                            view.LayoutParameters = customLayoutParams;
                            break;
                        // Stacks rightward from the left edge; panels are full root height,
                        // whatever their Height.
                        case EnumDock.LEFT:
                            FrameLayout.LayoutParams leftLayoutParams = new FrameLayout.LayoutParams(uiControl.Width,
                                rootHeight) {Gravity = GravityFlags.FillVertical | GravityFlags.Left};
                            leftLayoutParams.LeftMargin = left;
                            leftLayoutParams.TopMargin = 0;
                            view.LayoutParameters = leftLayoutParams;

                            left += uiControl.Width;
                            break;
                        // Placed with Left gravity and a margin counted back from the right edge:
                        // on a root 1000 wide, panels 80 and 120 wide get margins 920 and then
                        // 1000-120-80=800.
                        case EnumDock.RIGHT:
                            FrameLayout.LayoutParams rightLayoutParams = new FrameLayout.LayoutParams(uiControl.Width,
                                rootHeight) {Gravity = GravityFlags.FillVertical | GravityFlags.Left};
                            rightLayoutParams.LeftMargin = rootWidth - uiControl.Width - right;
                            rightLayoutParams.TopMargin = 0;
                            view.LayoutParameters = rightLayoutParams;

                            right += uiControl.Width;
                            break;
                        // Stacks downward below earlier TOP panels, inset by the total left-dock
                        // width and as wide as the inner area.
                        case EnumDock.TOP:
                            FrameLayout.LayoutParams topLayoutParams = new FrameLayout.LayoutParams(innerWidth,
                                uiControl.Height) {Gravity = GravityFlags.Top};
                            topLayoutParams.Width = innerWidth;
                            topLayoutParams.Height = uiControl.Height;
                            topLayoutParams.LeftMargin = leftPadding;
                            topLayoutParams.TopMargin = top;
                            view.LayoutParameters = topLayoutParams;

                            view.Top = top;
                            top += uiControl.Height;
                            view.Left = leftPadding;
                            break;
                        // Stacks upward from the bottom: on a root 600 high, panels 40 and 30 high
                        // get top margins 560 and then 600-30-40=530.
                        case EnumDock.BOTTOM:
                            FrameLayout.LayoutParams bottomLayoutParams = new FrameLayout.LayoutParams(innerWidth,
                                uiControl.Height) {Gravity = GravityFlags.Top};
                            bottomLayoutParams.LeftMargin = leftPadding;
                            bottomLayoutParams.TopMargin = rootHeight - bottom - uiControl.Height;
                            view.LayoutParameters = bottomLayoutParams;

                            bottom += uiControl.Height;
                            break;
                        // Every FILL panel gets the same inner rectangle, so several of them
                        // overlap.
                        case EnumDock.FILL:
                            FrameLayout.LayoutParams fillLayoutParams = new FrameLayout.LayoutParams(innerWidth,
                                innerHeight) {Gravity = GravityFlags.Top | GravityFlags.Left};
                            fillLayoutParams.LeftMargin = leftPadding;
                            fillLayoutParams.TopMargin = topPadding;
                            view.LayoutParameters = fillLayoutParams;
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// Extends Java.Lang.Object so Android can call it as both a location listener and a sensor
        /// listener; its results go onto the owning HostDevice.
        /// </summary>
        private class LocationSensorListener : Java.Lang.Object, ILocationListener, ISensorEventListener
        {
            private static class Orientation
            {
                public const int PORTRAIT_UP = 0;
                public const int LANDSCAPE_RIGHT = 90;
                public const int PORTRAIT_DOWN = 180;
                public const int LANDSCAPE_LEFT = 270;
            }
            /// <summary>
            /// Static, so all listener instances share this lock for sensor updates.
            /// </summary>
            private static readonly object _syncLock = new object();
            private HostDevice hostDevice;
            /// <summary>
            /// Degrees from the last fix to the vehicle location; stays 0 until a fix arrives and
            /// keeps its old value when BearingTo throws.
            /// </summary>
            private double bearingToVehicle = 0;

            /// <summary>
            /// Work buffers reused on every sensor event: a 3x3 rotation matrix, the latest
            /// readings from each sensor, and azimuth, pitch and roll in radians.
            /// </summary>
            private float[] r = new float[9];
            private float[] gravity = new float[3];
            private float[] geomagnetic = new float[3];
            private float[] orientationValues = new float[3];

            public LocationSensorListener(HostDevice hostDevice)
            {
                this.hostDevice = hostDevice;
            }

            public void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy)
            {
            }

            /// <summary>
            /// Each fix marks GPS as available and stores its coordinates with desired accuracy 1.
            /// </summary>
            public void OnLocationChanged(Location location)
            {
                hostDevice.HostGpsParams = new HostGpsParms(true, location.Latitude, location.Longitude, 1);
                try
                {
                    bearingToVehicle = location.BearingTo(hostDevice.vehicleLocation);
                }
                catch (Exception)
                { }
            }

            /// <summary>
            /// "gps" is the name Android uses for the satellite provider; changes from other
            /// providers are only logged.
            /// </summary>
            public void OnProviderDisabled(string provider)
            {
                Logger.Instance.LogMessage("OnProviderDisabled is : " + provider);
                if (provider == "gps")
                {
                    DisableGps();
                }
            }

            public void OnProviderEnabled(string provider)
            {
                Logger.Instance.LogMessage("OnProviderEnabled is : " + provider);
                if (provider == "gps")
                {
                    EnableGps();
                }
            }

            /// <summary>
            /// Each event copies the first three values of its sensor. Orientation is computed only
            /// once both sensors have reported since StartGyroscopeMeasurements cleared the flags.
            /// Azimuth goes from radians to degrees and is wrapped into 0..360, so -π/2 becomes -90
            /// and then 270. With a bearing of 45, the relative bearing is 45-270 = -225, passed on
            /// without wrapping. The three angles stay in radians.
            /// </summary>
            public void OnSensorChanged(SensorEvent e)
            {
                lock (_syncLock)
                {
                    if (e.Sensor == hostDevice.magnetometer)
                    {
                        Array.Copy(e.Values.ToArray(), geomagnetic, 3);
                        hostDevice.isMagnetometerSet = true;
                    }
                    if (e.Sensor == hostDevice.accelerometer)
                    {
                        Array.Copy(e.Values.ToArray(), gravity, 3);
                        hostDevice.isAccelerometerSet = true;
                    }
                    if (hostDevice.isAccelerometerSet && hostDevice.isMagnetometerSet)
                    {
                        // No inclination matrix is requested because only the rotation is needed
                        // for the orientation angles.
                        SensorManager.GetRotationMatrix(r, null, gravity, geomagnetic);
                        SensorManager.GetOrientation(r, orientationValues);
                        float azimuth = orientationValues[0];
                        azimuth = (azimuth * 180.0f) / (float)System.Math.PI;
                        if (azimuth < 0.0f)
                        {
                            azimuth += 360.0f;
                        }

                        var relativeBearingToVehicle = bearingToVehicle - azimuth;

                        hostDevice.HostGyroParams = new HostGyroParms(orientationValues[0], orientationValues[1], orientationValues[2], (float)relativeBearingToVehicle);
                    }
                }
            }

            /// <summary>
            /// Changes availability only when it differs from the current state, so repeated
            /// reports do not rebuild HostGpsParams.
            /// </summary>
            public void OnStatusChanged(string provider, global::Android.Locations.Availability status,
                Android.OS.Bundle extras)
            {
                if (provider == "gps")
                {
                    if (status == global::Android.Locations.Availability.Available)
                    {
                        if (!hostDevice.HostGpsParams.IsGpsAvailable)
                        {
                            EnableGps();
                        }
                    }
                    else
                    {
                        if (hostDevice.HostGpsParams.IsGpsAvailable)
                        {
                            DisableGps();
                        }
                    }
                }
            }

            /// <summary>
            /// Keeps the last coordinates and accuracy and changes only the availability flag.
            /// </summary>
            private void EnableGps()
            {
                hostDevice.HostGpsParams = new HostGpsParms(true, hostDevice.HostGpsParams.Lat, hostDevice.HostGpsParams.Lon, hostDevice.HostGpsParams.DesiredAccuracy);
            }

            /// <summary>
            /// Drops the coordinates to 0,0, so a later EnableGps keeps 0,0 until the next fix.
            /// </summary>
            private void DisableGps()
            {
                hostDevice.HostGpsParams = new HostGpsParms(false, 0, 0, 1);
            }
        }


        /// <summary>
        /// Uses the first provider that meets Fine accuracy; passing false also counts disabled
        /// providers. When none match, an empty provider name is passed on.
        /// </summary>
        public void StartLocationUpdates()
        {
            Logger.Instance.LogMessage("Starting GPS location updates");
            // At most one update every 250 ms, and only after at least 1 m of movement.
            long minTime = 250;
            float minDistance = 1;
            Criteria criteria = new Criteria();
            criteria.Accuracy = Accuracy.Fine;
            var matchingProviders = locManager.GetProviders(criteria, false);
            string locationProvider;

            if (matchingProviders.Any())
            {
                string providers = "";
                foreach (var matchingProvider in matchingProviders)
                {
                    providers += matchingProvider + " ";
                }
                Logger.Instance.LogMessage("Available providers: " + providers);
                locationProvider = matchingProviders.First();
           } else
            {
                locationProvider = string.Empty;
            }

            
            Logger.Instance.LogMessage("Location will be updated with " + locationProvider);

            locManager.RequestLocationUpdates(locationProvider, minTime, minDistance, locSensListener);
        }


        /// <summary>
        /// Stops location callbacks only; sensor readings continue until StopGyroscopeMeasurements.
        /// </summary>
        public void StopLocationUpdates()
        {
            locManager.RemoveUpdates(locSensListener);
        }


        /// <summary>
        /// Registered with both the location manager and the sensor manager; InitGpsAndGyros
        /// creates it.
        /// </summary>
        private LocationSensorListener locSensListener;
        private LocationManager locManager;
        private SensorManager sensManager;
        private Sensor accelerometer;
        private Sensor magnetometer;
        Location vehicleLocation;
        /// <summary>
        /// Set by the listener; they keep orientation from being computed until both sensors have
        /// reported.
        /// </summary>
        private bool isAccelerometerSet = false;
        private bool isMagnetometerSet = false;


        /// <summary>
        /// The flags are cleared so orientation waits for new readings from both sensors;
        /// SensorDelay.Ui sets a moderate event rate.
        /// </summary>
        public void StartGyroscopeMeasurements()
        {
            sensManager.RegisterListener(locSensListener, accelerometer, SensorDelay.Ui);
            sensManager.RegisterListener(locSensListener, magnetometer, SensorDelay.Ui);
            isAccelerometerSet = false;
            isMagnetometerSet = false;
        }


        /// <summary>
        /// Removes the listener from every sensor at once.
        /// </summary>
        public void StopGyroscopeMeasurements()
        {
            sensManager.UnregisterListener(locSensListener);
        }


        private int GetScreenWidth()
        {
            return Android.App.Application.Context.Resources.DisplayMetrics.WidthPixels;
        }


        private int GetScreenHeight()
        {
            return Android.App.Application.Context.Resources.DisplayMetrics.HeightPixels;
        }

        /// <summary>
        /// Divides by display density and truncates: at density 2.0, 300 px and 301 px both give
        /// 150.
        /// </summary>
        private int ConvertPixelsToDp(float pixelValue)
        {
            int dp = (int)(pixelValue / Android.App.Application.Context.Resources.DisplayMetrics.Density);
            return dp;
        }

        /// <summary>
        /// Each panel drops its references and its JavaScript alert hook before the base class
        /// closes; applications without a panel are skipped.
        /// </summary>
        public override void OnAppClosing()
        {
            foreach (IApplication application in applications)
            {
                ((UiControl) application.UiControl)?.OnAppClosing();
            }

            base.OnAppClosing();
        }

        // Android would use this to close the current page, but it never makes a call to the main activity to go back to it, so this would be ignored.
        public override void InvokeApplicationCloseWindow()
        {
        }
    }
}
