/*
 * Keeps one SHA1 object per wrapper behind ISha1 and hashes whole byte arrays into 20-byte
 * digests.
 */
using System.Security.Cryptography;
using com.ixberel.portable.EmbeddedWebServer;

namespace com.ixberel.portable.application.framework
{
    public class Sha1 : ISha1
    {
        private readonly SHA1 sha1;

        public Sha1()
        {
            sha1 = SHA1.Create();
        }

        public byte[] ComputeHash(byte[] source)
        {
            return sha1.ComputeHash(source);
        }
    }
}
