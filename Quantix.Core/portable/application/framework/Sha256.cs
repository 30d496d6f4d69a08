/*
 * Keeps one SHA256Managed object per wrapper behind ISha256, hashing byte arrays or streams read
 * to their end into 32-byte digests.
 */
using System.IO;
using System.Security.Cryptography;
using com.ixberel.portable.EmbeddedWebServer;

namespace com.ixberel.portable.application.framework
{
    public class Sha256 : ISha256
    {
        private SHA256Managed sha256;

        public Sha256()
        {
            sha256 = new SHA256Managed();
        }

        public byte[] ComputeHash(byte[] buffer)
        {
            return sha256.ComputeHash(buffer);
        }

        public byte[] ComputeHash(Stream stream)
        {
            return sha256.ComputeHash(stream);
        }
    }
}
