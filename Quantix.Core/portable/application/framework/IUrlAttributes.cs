/*
 * Exposes read-only naming and URL strings, including a WebSocket URL and tag.
 */
namespace com.ixberel.portable.application.framework
{
    public interface IUrlAttributes
    {
        string VendorName { get; }
        string ProductName { get; }
        string FunctionName { get; }
        string WebSocketTag { get; }
        string BaseUrl { get; }
        string WebSocketUrl { get; }
    }
}
