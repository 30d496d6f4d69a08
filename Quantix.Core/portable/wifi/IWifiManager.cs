using System;
using System.Collections.Generic;

namespace com.ixberel.portable.wifi
{
	/// <summary>
	/// The device's Wi-Fi radio: switch it on or off, see the networks in range, join one and leave
	/// it. SSIDs are given without the quotes the platform wraps them in.
	/// </summary>
	public interface IWifiManager : IDisposable
	{
		bool Enable { get; set; }

		/// <summary>
		/// Null while the radio is off.
		/// </summary>
		string CurrentSSID { get; }

		IReadOnlyList<string> AvailableNetworkSSIDs { get; }

		ConnectionStatus Connect (string ssid, string password, int connectTimeout);

		void Disconnect ();
	}
}
