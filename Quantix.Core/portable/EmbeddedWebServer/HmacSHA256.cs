/*
 * Declares hashing abstractions for SHA-1, SHA-256, MD5 and keyed HMAC-SHA-256, plus the
 * ICryptoManager factory that hands out new instances, so callers can hash without referencing a
 * concrete crypto implementation.
 */
using System.IO;

namespace com.ixberel.portable.EmbeddedWebServer
{
    public interface IHmacSha256
    {
        byte[] Key { get; set; }
        byte[] ComputeHash(byte[] buffer);
    }

    public interface IMd5
    {
        byte[] ComputeHash(byte[] buffer);
        byte[] ComputeHash(Stream stream);
    }

    public interface ISha1
    {
        byte[] ComputeHash(byte[] source);
    }

    public interface ISha256
    {
        byte[] ComputeHash(byte[] buffer);
        byte[] ComputeHash(Stream stream);
    }

    public interface ICryptoManager
    {
        ISha1 GetNewSha1();
        ISha256 CreateSha256();
        IHmacSha256 CreateHmacSha256();
        IMd5 CreateMd5();
    }
}
