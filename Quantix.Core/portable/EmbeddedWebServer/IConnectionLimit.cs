/*
 * Contract for setting a connection limit for a given URI.
 */
namespace com.ixberel.portable.EmbeddedWebServer
{
    public interface IConnectionLimit
    {
        void SetConnectionLimit(string uri, int connectionLimit);
    }
}
