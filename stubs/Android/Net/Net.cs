// Stand-in for Mono.Android: Android.Net.Uri, Android.Net.Wifi, and Android.Net.Http, which the app only
// names in a using directive. The radio starts on. The networks in
// range are those of the setting QUANTIX_WIFI_NETWORKS, as "ssid:password" entries separated by commas
// (an empty password is an open network, any other a WPA2 one); with no setting none is in range. A
// network is joined when it is in range and its saved configuration holds its password.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Java.Util;

namespace Android.Net
{
	public sealed class Uri : Java.Lang.Object
	{
		private readonly string uriString;

		private Uri(string uriString)
		{
			this.uriString = uriString;
		}

		public static Uri Parse(string uriString)
		{
			return new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));
		}

		/// <summary>
		/// The path of a file:// URI on this machine.
		/// </summary>
		internal string LocalPath
		{
			get { return new System.Uri(uriString).LocalPath; }
		}

		public override string ToString()
		{
			return uriString;
		}
	}
}

namespace Android.Net.Wifi
{
	public enum WifiStatus
	{
		Current = 0
	}

	public class WifiInfo : Java.Lang.Object
	{
		internal WifiInfo(string ssid)
		{
			SSID = ssid;
		}

		public string SSID { get; }
	}

	public class ScanResult : Java.Lang.Object
	{
		internal ScanResult(string ssid, string capabilities)
		{
			Ssid = ssid;
			Capabilities = capabilities;
		}

		public string Ssid { get; }

		public string Capabilities { get; }
	}

	public class WifiConfiguration : Java.Lang.Object
	{
		public string Ssid { get; set; }

		public WifiStatus StatusField { get; set; }

		public BitSet AllowedKeyManagement { get; } = new BitSet();

		public BitSet AllowedProtocols { get; } = new BitSet();

		public BitSet AllowedAuthAlgorithms { get; } = new BitSet();

		public BitSet AllowedPairwiseCiphers { get; } = new BitSet();

		public BitSet AllowedGroupCiphers { get; } = new BitSet();

		public string[] WepKeys { get; } = new string[4];

		public int WepTxKeyIndex { get; set; }

		public string PreSharedKey { get; set; }

		/// <summary>
		/// -1 until the system has saved the configuration; AddNetwork gives the id of its own copy.
		/// </summary>
		public int NetworkId { get; set; } = -1;

		internal WifiConfiguration Copy()
		{
			return (WifiConfiguration)MemberwiseClone();
		}
	}

	public sealed class WifiManager : Java.Lang.Object
	{
		private const string UNKNOWN_SSID = "<unknown ssid>";
		private static readonly WifiManager instance = new WifiManager();
		private readonly object sync = new object();
		private readonly List<WifiConfiguration> configuredNetworks = new List<WifiConfiguration>();
		private bool enabled = true;
		private string connectedSsid;
		private int selectedNetworkId = -1;

		private WifiManager()
		{
		}

		public static WifiManager FromContext(Context context)
		{
			return instance;
		}

		public bool IsWifiEnabled
		{
			get { lock (sync) return enabled; }
		}

		public WifiInfo ConnectionInfo
		{
			get { lock (sync) return new WifiInfo(connectedSsid == null ? UNKNOWN_SSID : "\"" + connectedSsid + "\""); }
		}

		public IList<ScanResult> ScanResults
		{
			get
			{
				var networks = IsWifiEnabled ? NetworksInRange() : new List<string[]>();
				return networks.Select(network => new ScanResult(network[0], Password(network) != "" ? "[WPA2-PSK-CCMP][ESS]" : "[ESS]"))
					.ToList();
			}
		}

		public IList<WifiConfiguration> ConfiguredNetworks
		{
			get { lock (sync) return configuredNetworks.ToList(); }
		}

		public bool SetWifiEnabled(bool enabled)
		{
			lock (sync)
			{
				this.enabled = enabled;
				if (!enabled)
				{
					connectedSsid = null;
				}
			}
			return true;
		}

		public bool StartScan()
		{
			return IsWifiEnabled;
		}

		public int AddNetwork(WifiConfiguration config)
		{
			lock (sync)
			{
				var saved = config.Copy();
				saved.NetworkId = configuredNetworks.Count;
				configuredNetworks.Add(saved);
				return saved.NetworkId;
			}
		}

		public bool SaveConfiguration()
		{
			return true;
		}

		public bool EnableNetwork(int netId, bool disableOthers)
		{
			lock (sync)
			{
				if (netId < 0 || netId >= configuredNetworks.Count)
				{
					return false;
				}
				selectedNetworkId = netId;
			}
			return Reconnect();
		}

		public bool Disconnect()
		{
			lock (sync) connectedSsid = null;
			return true;
		}

		/// <summary>
		/// Joins the selected network if it is in range and its configuration holds the password:
		/// the pre-shared key of a WPA2 network, nothing for an open one.
		/// </summary>
		public bool Reconnect()
		{
			var inRange = NetworksInRange();
			lock (sync)
			{
				if (!enabled || selectedNetworkId < 0)
				{
					return false;
				}
				var config = configuredNetworks[selectedNetworkId];
				var network = inRange.FirstOrDefault(parts => "\"" + parts[0] + "\"" == config.Ssid);
				if (network != null && (Password(network) == "" || config.PreSharedKey == "\"" + Password(network) + "\""))
				{
					connectedSsid = network[0];
				}
				return true;
			}
		}

		/// <summary>
		/// Each network in range as its SSID followed by its password, if any.
		/// </summary>
		private static List<string[]> NetworksInRange()
		{
			return (StandIn.Setting("QUANTIX_WIFI_NETWORKS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(entry => entry.Split(':')).ToList();
		}

		private static string Password(string[] network)
		{
			return network.Length > 1 ? network[1] : "";
		}
	}
}

namespace Android.Net.Http
{
	/// <summary>
	/// Nothing of this namespace is used; the app only names it in a using directive.
	/// </summary>
	internal sealed class SslError
	{
	}
}
