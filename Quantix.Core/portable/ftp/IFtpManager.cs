/*
 * Supplies an IFtpClient instance to callers through GetClient.
 */
namespace com.ixberel.portable.ftp
{
    public interface IFtpManager
    {
        IFtpClient GetClient();
    }
}
