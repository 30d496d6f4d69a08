/*
 * Describes the host platform for the application layer. It offers events for screen touches, main
 * window resize and move, native joystick moves, internet connection changes and engineering
 * diagnostics. It exposes the locale, the application manager, screen size, connectivity, and GPS
 * and gyro readings. It also has methods that take touch, window and joystick values, check group
 * membership, close or refresh the application, and send a diagnostic JSON string.
 */
namespace com.ixberel.portable.application.framework
{
    public delegate void HardKeyEventHandler(object sender, HardKeyEventArgs args);
    public interface IHostDevice
    {
        event ScreenTouch screenTouchPositionHasChanged;
        event MainWindowResize mainWindowResize;

        event MainWindowPositionChange mainWindowPositionChange;
        event NativeJoystickPositionChange nativeJoystickPositionChange;

        event InternetConnectionChangedHandler OnInternetConnectionChanged;

        ILocale Locale { get; }
        IApplicationManager ApplicationManager { get; }

        int ScreenWidth { get; }
        int ScreenHeight { get; }

        bool HasInternetConnection { get; }

        IHostGpsParms HostGpsParams { get; }

        IHostGyroParms HostGyroParams { get; }

        void ScreenTouch(double xPositionTouch, double yPositionTouch, double screenWidth, double screenHeight);

        void MainWindowResize(int width, int height);

        void MainWindowPositionChange(int left, int top);

        void NativeJoystickPositionChange(int x, int y, int limitx, int limity);

        bool CurrentUserBelongsToGroup(string groupName);

        void OnAppClosing();

        string ToJson();

        void InvokeApplicationCloseWindow();

        void Refresh();

        event EngineeringDiagnosticHandler EngineeringDiagnosisHasChanged;

        void SendEngineeringDiagnostic(string json);
    }
}
