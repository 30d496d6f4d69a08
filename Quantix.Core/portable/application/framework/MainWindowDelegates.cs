/*
 * Callback signatures reporting main window moves and resizes as integer values.
 */
namespace com.ixberel.portable.application.framework
{
    public delegate void MainWindowPositionChange(int left, int top);

    public delegate void MainWindowResize(int width, int height);
}
