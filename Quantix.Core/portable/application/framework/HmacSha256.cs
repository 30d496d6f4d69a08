/*
 * Keeps one .NET HMACSHA256 object behind IHmacSha256, so callers set Key once and then hash any
 * number of buffers with it.
 */
using System.Security.Cryptography;
using com.ixberel.portable.EmbeddedWebServer;

namespace com.ixberel.portable.application.framework
{
    public class HmacSha256 : IHmacSha256
    {
        public HmacSha256()
        {
            // The parameterless HMACSHA256 constructor starts with a random key, so callers that
            // share a key must assign Key before hashing.
            keyedHash256 = new HMACSHA256();
        }

        public byte[] Key
        {
            get { return keyedHash256.Key; }
            set { keyedHash256.Key = value; }
        }

        public byte[] ComputeHash(byte[] buffer)
        {
            return keyedHash256.ComputeHash(buffer);
        }

        private HMACSHA256 keyedHash256;
    }
}
