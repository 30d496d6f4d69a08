/*
 * Touch callback passing the touch point together with the screen size.
 */
namespace com.ixberel.portable.application.framework
{
    public delegate void ScreenTouch(double xTouchPosition, double yTouchPosition, double screenWidth, double screenHeight);
}
