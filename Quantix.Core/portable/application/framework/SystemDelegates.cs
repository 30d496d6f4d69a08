/*
 * Callbacks for internet connectivity changes and native joystick position with its limits.
 */
namespace com.ixberel.portable.application.framework
{
    
    
    public delegate void InternetConnectionChangedHandler(bool connected);

    public delegate void NativeJoystickPositionChange(int x, int y, int limitx, int limity);

}
