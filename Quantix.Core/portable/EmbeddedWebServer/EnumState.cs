/*
 * States of a message-receiving connection: awaiting a start or complete message, awaiting a
 * continue or last message, or closed.
 */
namespace com.ixberel.portable.EmbeddedWebServer
{
    /// <summary>
    /// </summary>
    public enum EnumState
    {
        WAITING_FOR_START_OR_COMPLETE_MESSAGE,
        WAITING_FOR_CONTINUE_OR_LAST_MESSAGE,
        CLOSED
    }
}
