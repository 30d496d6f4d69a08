namespace com.ixberel.portable.application.framework
{
    /// <summary>
    /// What a removable drive is to the monitor; Unknown covers every drive that is neither.
    /// </summary>
    public enum DroidDriveType
    {
        Unknown,
        SdCard,
        Usb
    }
}
