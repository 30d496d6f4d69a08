/*
 * One WebSocket connection with an id, URL and protocol; Send and SendBytes report success as a
 * bool.
 */
namespace com.ixberel.portable.application.framework
{
    public interface IWebSocket
    {
        string GetId(string baseUrl, string protocol);
        string Id { get; }
        string Url { get; }
        string Protocol { get; }
        
        bool Send(string json);
        bool SendBytes(byte[] dataBytes);

    }
}
