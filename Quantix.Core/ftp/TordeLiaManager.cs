/*
 * Hands out a new TordeLiaClient on each GetClient call.
 */
using com.ixberel.portable.ftp;

namespace com.ixberel.ftp
{
	public class TordeLiaManager : IFtpManager
	{
		public IFtpClient GetClient()
		{
			return new TordeLiaClient();
		}
	}
}
