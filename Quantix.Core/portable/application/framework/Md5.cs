/*
 * Keeps one MD5 object created at construction behind IMd5, hashing a whole byte array or a stream
 * read to its end.
 */
using System.IO;
using System.Security.Cryptography;
using com.ixberel.portable.EmbeddedWebServer;

namespace com.ixberel.portable.application.framework
{
    public class Md5 : IMd5
    {
        private MD5 md5;

        public Md5()
        {
            md5 = MD5.Create();
        }

        public byte[] ComputeHash(byte[] buffer)
        {
            return md5.ComputeHash(buffer);
        }

        public byte[] ComputeHash(Stream stream)
        {
            return md5.ComputeHash(stream);
        }
    }
}
