/*
 * Checks two parts of the Android host layer: HostDevice reports a location and a sensor-based
 * azimuth fed in through environment variables, and UiControl.SendToBottom moves its native view
 * to the first child slot of its parent.
 */
using Android.App;
using Handler = Android.OS.Handler;
using Looper = Android.OS.Looper;
using Android.Views;
using Android.Widget;
using com.ixberel.portable.application.framework;
using System;
using System.Threading;
using Xunit;

namespace Quantix.Tests
{
    public class HostDeviceTests
    {
        [Fact]
        public void ALocationFixAndSensorValuesReachTheHostDevice()
        {
            var hostDevice = (HostDevice)Composition.Container.GetInstance<IHostDevice>();
            // The values are in place before InitGpsAndGyros and the start calls, so they are
            // there when the device begins reporting.
            Environment.SetEnvironmentVariable("QUANTIX_LOCATION", "34.2347,-118.836");
            // Lying flat and pointing east: magnetic north is off the device's left side.
            Environment.SetEnvironmentVariable("QUANTIX_ACCELEROMETER", "0,0,9.81");
            Environment.SetEnvironmentVariable("QUANTIX_MAGNETOMETER", "-20,0,-40");
            hostDevice.InitGpsAndGyros(Application.Context);
            hostDevice.StartLocationUpdates();
            hostDevice.StartGyroscopeMeasurements();
            try
            {
                // Updates arrive asynchronously, so the test polls for up to 10 s until a fix is
                // available and gyro values exist.
                Assert.True(SpinWait.SpinUntil(() => hostDevice.HostGpsParams.IsGpsAvailable && hostDevice.HostGyroParams != null, 10000));
                Assert.Equal(34.2347, hostDevice.HostGpsParams.Lat, 6);
                Assert.Equal(-118.836, hostDevice.HostGpsParams.Lon, 6);
                // The azimuth, in radians.
                Assert.Equal(Math.PI / 2, hostDevice.HostGyroParams.X, 3);
            }
            finally
            {
                // Stopping in finally ends the updates even when an assertion above fails.
                hostDevice.StopLocationUpdates();
                hostDevice.StopGyroscopeMeasurements();
            }
        }

        [Fact]
        public void SendToBottomPutsThePanelBehindEveryOtherView()
        {
            var parent = new FrameLayout(Application.Context);
            var panel = new UiControl();
            panel.Init(parent, Composition.Container.GetInstance<IHostDevice>(), new Activity());
            var first = new View(Application.Context);
            var second = new View(Application.Context);
            parent.AddView(first);
            parent.AddView(second);
            parent.AddView(panel.NativeView);

            panel.SendToBottom();
            var done = new ManualResetEventSlim();
            // The main looper runs posts in order, so once this marker runs, any work SendToBottom
            // queued there ahead of it has run too; the wait gives up after 15 s.
            new Handler(Looper.MainLooper).Post(done.Set);
            Assert.True(done.Wait(TimeSpan.FromSeconds(15)));

            // The panel was added last; afterwards it sits at index 0 and the other two views keep
            // their order.
            Assert.Same(panel.NativeView, parent.GetChildAt(0));
            Assert.Same(first, parent.GetChildAt(1));
            Assert.Same(second, parent.GetChildAt(2));
        }
    }
}
