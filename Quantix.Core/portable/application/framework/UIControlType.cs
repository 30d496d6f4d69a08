/*
 * Lists control kinds; DummyVideo is an alias equal to NativeVideo.
 */
namespace com.ixberel.portable.application.framework
{
    public enum UIControlType { Unknown, WebView, NativeVideo, NativeJoystick, DummyVideo = NativeVideo };
}
