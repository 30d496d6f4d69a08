/*
 * Pairs an outgoing message with its hash, computed once at construction by the inherited
 * Java-style string hash.
 */
namespace com.ixberel.portable.EmbeddedWebServer
{
    public class SendRecord : WebSocketBase
    {
        public SendRecord(string message)
        {
            Message = message;
            Hash = ComputeTypeScriptHashCode(message);
        }

        public int Hash { get; }

        public string Message { get; }
    }
}
