namespace com.ixberel.portable.EmbeddedWebServer
{
    /// <summary>
    /// </summary>
    public enum EnumMessageType
    {
        /// <summary>
        /// Payload kind of a message; only binary and text exist.
        /// </summary>
        BINARY,
        TEXT
    } // message type
}
