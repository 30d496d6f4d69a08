/*
 * Supplies the embedded web server's hash objects through one factory per algorithm: SHA-1,
 * SHA-256, HMAC-SHA256 and MD5. Every call constructs a new instance, so no object returned here
 * is handed out twice.
 */
namespace com.ixberel.portable.application.framework
{
    public class CryptoManager : com.ixberel.portable.EmbeddedWebServer.ICryptoManager
    {
        public com.ixberel.portable.EmbeddedWebServer.ISha1 GetNewSha1()
        {
            return new Sha1();
        }

        public com.ixberel.portable.EmbeddedWebServer.ISha256 CreateSha256()
        {
            return new Sha256();
        }

        public com.ixberel.portable.EmbeddedWebServer.IHmacSha256 CreateHmacSha256()
        {
            return new HmacSha256();
        }

        public com.ixberel.portable.EmbeddedWebServer.IMd5 CreateMd5()
        {
            return new Md5();
        }
    }
}
