/*
 * What IWifiManager.Connect returns: whether the network was joined.
 */
namespace com.ixberel.portable.wifi
{
	public enum ConnectionStatus
	{
		Success,
		Failure
	}
}
