/*
 * Reduces a network address to its raw address bytes.
 */
namespace com.ixberel.portable
{
    public interface INetworkIPAddress
    {
        byte[] GetAddressBytes();
    }
}
