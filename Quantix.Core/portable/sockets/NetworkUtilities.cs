/*
 * Enumerates the machine's network adapters and turns each IPv4 unicast address into one
 * INetworkInterface entry. An adapter with several IPv4 addresses gives several entries, and an
 * adapter with only IPv6 addresses gives none. Each read of the property queries the system again.
 */
namespace com.ixberel.portable.sockets
{
    using System.Collections.Generic;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    public class NetworkUtilities : INetworkUtilities
    {
        public List<INetworkInterface> NetworkInterfaces
        {
            get
            {
	            var retval = new List<INetworkInterface>();
                try
                {
                    var networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                    foreach (var ni in networkInterfaces)
                        foreach (var info in ni.GetIPProperties().UnicastAddresses)
                            if (info.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                INetworkIPAddress ipAddress = new AVNetworkIPAddress(info.Address.ToString());
                                INetworkIPAddress netmask = new AVNetworkIPAddress("0.0.0.0");
                                // The fourth argument is true only when the adapter reports Up,
                                // and the fifth only for the IPv4 loopback address 127.0.0.1.
                                retval.Add(
                                    new NetworkInterface(
                                        ipAddress,
                                        netmask,
                                        ni.Name,
                                        ni.OperationalStatus == OperationalStatus.Up,
                                        info.Address.ToString() == "127.0.0.1"));
                            }
                }
                catch
                {
                    // A failure part way through discards the entries already gathered, so the
                    // caller gets either the full list or an empty one.
                    retval.Clear();
                }

                return retval;
            }
        }
    }
}
