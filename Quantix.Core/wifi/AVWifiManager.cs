/*
 * Wraps the Android WifiManager: it reports whether Wi-Fi is on, the current SSID and the scanned
 * SSIDs, and joins or leaves a network. The constructor starts a background loop that scans every
 * 45 seconds while Wi-Fi is on. After its first scan, the loop sets a static flag that Connect
 * waits for before it reads scan results. Adapter changes take managerLock, which the loop also
 * holds while scanning, so these steps never overlap. Dispose cancels the token, which ends the
 * loop and cuts short any pause inside Connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Android.Content;
using Android.Net.Wifi;

using com.ixberel.portable;
using com.ixberel.portable.wifi;

namespace com.ixberel.wifi
{
	public class AVWifiManager : IWifiManager
	{
		const string TAG = "AVWifiManager";

		/// <summary>
		/// The token's wait handle serves as an interruptible sleep: every pause waits on it with a
		/// timeout, so cancelling ends all pauses at once.
		/// </summary>
		readonly CancellationTokenSource cancellationTokenSource;
		readonly WifiManager wifiManager;
		/// <summary>
		/// Also the monitor that WaitForFirstScanComplete waits on; Monitor locks are re-entrant,
		/// so GetConnectionConfiguration can take it again inside Connect.
		/// </summary>
		readonly object managerLock;

		const int SCAN_REPEAT_INTERVAL = 45 * 1000;
		const int WAIT_FOR_FIRST_SCAN_COMPLETE_TIMEOUT = 10 * 1000;
		/// <summary>
		/// Static, so every instance shares it, and each constructor resets it. Volatile lets
		/// Connect poll it and see the scan task's write.
		/// </summary>
		internal static volatile bool firstScanCompleted;

		public AVWifiManager ()
		{
			cancellationTokenSource = new CancellationTokenSource ();
			managerLock = new object ();
			firstScanCompleted = false;
			wifiManager = WifiManager.FromContext(Android.App.Application.Context);
			StartScanTask ();
		}

		public void Dispose ()
		{
			cancellationTokenSource.Cancel ();
		}

		public bool Enable
		{
			get { return wifiManager.IsWifiEnabled; }
			set {
				lock (managerLock) {
					wifiManager.SetWifiEnabled (value);
				}
			}
		}

		public string CurrentSSID
		{
			get {
				if (wifiManager == null)
					return null;

				if (wifiManager.IsWifiEnabled) {
					if (wifiManager.ConnectionInfo != null) {
						// Quotes are stripped so callers get the bare name, the same form Connect
						// takes and then re-quotes to compare.
						return wifiManager.ConnectionInfo.SSID.Replace ("\"", "");
					}
				}

        		return null;
    		}
  		}

		public IReadOnlyList<string> AvailableNetworkSSIDs
		{
			get {
				List<string> result = new List<string> ();

				if (wifiManager == null)
					return result;

				if (wifiManager.IsWifiEnabled) {
					if (wifiManager.ScanResults != null) {
						// Not deduplicated: the list has one entry per scan result, so a name can
						// appear more than once.
						result.AddRange (wifiManager.ScanResults.Select(scanResult => scanResult.Ssid));
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Returns Success at once if already joined. Otherwise it enables Wi-Fi, waits up to 10 s
		/// for a first scan and finds or creates a configuration. It then disconnects, pauses 1 s,
		/// enables the network, pauses 3 s, reconnects and pauses 2 s before checking the SSID. Any
		/// exception is logged and reported as Failure.
		/// </summary>
		public ConnectionStatus Connect(string ssid, string password, int connectTimeout)
		{
			ConnectionStatus result = ConnectionStatus.Failure;

			lock (managerLock) {
				try {
					// ConnectionInfo and saved configurations hold the SSID in quotes, so "Home"
					// is compared as "\"Home\"".
					var targetSSID = "\"" + ssid + "\"";

					if ((wifiManager.ConnectionInfo != null) && wifiManager.ConnectionInfo.SSID.Equals(targetSSID))
					{
						return ConnectionStatus.Success;
					}

					wifiManager.SetWifiEnabled (true);

					if (WaitForFirstScanComplete (WAIT_FOR_FIRST_SCAN_COMPLETE_TIMEOUT)) {

						WifiConfiguration wifiConfig = GetConnectionConfiguration (ssid, password);
						if (wifiConfig != null) {

							wifiManager.Disconnect ();

							// If Dispose cancels during a pause, the wait returns early and the
							// next step runs without its full delay.
							cancellationTokenSource.Token.WaitHandle.WaitOne (1000);

							if (wifiManager.EnableNetwork (wifiConfig.NetworkId, true)) {

								cancellationTokenSource.Token.WaitHandle.WaitOne (3000);

								if (wifiManager.Reconnect ()) {
									
									cancellationTokenSource.Token.WaitHandle.WaitOne (2000);

									// Only the SSID seen after about 6 s of pauses counts; a join
									// that completes later still reports Failure.
									if ((wifiManager.ConnectionInfo != null) && wifiManager.ConnectionInfo.SSID.Equals (targetSSID)) {
										result = ConnectionStatus.Success;
									}
								}
							}
						}
					}
				} catch (Exception e) {
					Logger.Instance.LogMessage (TAG + " " + e.Message);
				}
			}

			return result;
		}

		public void Disconnect()
		{
			lock (managerLock) {
				wifiManager.SetWifiEnabled (false);
				wifiManager.Disconnect ();
			}
			this.Enable = false;
			// Resetting the flag makes the next Connect wait for a fresh scan after Wi-Fi is
			// turned back on.
			AVWifiManager.firstScanCompleted = false;
		}

		/// <summary>
		/// Scan results carry the bare SSID, so the name is compared unquoted; returns null if it
		/// was not seen.
		/// </summary>
		private ScanResult GetLastScanResult(string ssid)
		{
			ScanResult result = null;

			foreach (ScanResult scanResult in wifiManager.ScanResults) {
				if (scanResult.Ssid.Equals (ssid)) {
					result = scanResult;
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Reuses a saved configuration with the matching quoted SSID. Otherwise, only when a
		/// password is given and the network was seen in a scan, it builds one from the scan's
		/// capability string and adds it. Returns null in every other case.
		/// </summary>
		private WifiConfiguration GetConnectionConfiguration(string ssid, string password=null)
		{
			WifiConfiguration result = null;

			lock (managerLock) {
				var targetSSID = "\"" + ssid + "\"";
				foreach (WifiConfiguration configuredWifiConfig in wifiManager.ConfiguredNetworks) {
					if (configuredWifiConfig.Ssid.Equals(targetSSID)) {
						result = configuredWifiConfig;
						break;
					}
				}

				if ((result == null) && (password != null)) {
					ScanResult lastScanResult = GetLastScanResult (ssid);
					if (lastScanResult != null) {
						WifiConfiguration wifiConfig = new WifiConfiguration {
							Ssid = "\"" + ssid + "\"",
							StatusField = WifiStatus.Current
						};

						// WEP is tested before WPA; anything else gets the open setup, which
						// ignores the password.
						if (lastScanResult.Capabilities.ToUpper ().Contains ("WEP")) {
							wifiConfig.AllowedKeyManagement.Set (0);
							wifiConfig.AllowedProtocols.Set (1);
							wifiConfig.AllowedProtocols.Set (0);
							wifiConfig.AllowedAuthAlgorithms.Set (0);
							wifiConfig.AllowedAuthAlgorithms.Set (1);
							wifiConfig.AllowedPairwiseCiphers.Set (2);
							wifiConfig.AllowedPairwiseCiphers.Set (1);
							wifiConfig.AllowedGroupCiphers.Set (0);
							wifiConfig.AllowedGroupCiphers.Set (1);

							// A key made only of hex digits, such as "A1B2C3D4E5", is stored bare
							// as a hex key; any other key is quoted as text. An empty key also
							// stays bare, since the failed match has length 0.
							if (Regex.Match (password, "^[0-9a-fA-F]+$").Length == password.Length) {
								wifiConfig.WepKeys [0] = password;
							} else {
								wifiConfig.WepKeys [0] = "\"" + password + "\"";
							}
							wifiConfig.WepTxKeyIndex = 0;
						} else if (lastScanResult.Capabilities.ToUpper ().Contains ("WPA")) {	
							wifiConfig.AllowedProtocols.Set (1);
							wifiConfig.AllowedProtocols.Set (0);
							wifiConfig.AllowedKeyManagement.Set (1);
							wifiConfig.AllowedPairwiseCiphers.Set (2);
							wifiConfig.AllowedPairwiseCiphers.Set (1);
							wifiConfig.AllowedGroupCiphers.Set (0);
							wifiConfig.AllowedGroupCiphers.Set (1);
							wifiConfig.AllowedGroupCiphers.Set (3);
							wifiConfig.AllowedGroupCiphers.Set (2);
							wifiConfig.PreSharedKey = "\"" + password + "\"";
						} else {
							wifiConfig.AllowedKeyManagement.Set (0);
							wifiConfig.AllowedProtocols.Set (1);
							wifiConfig.AllowedProtocols.Set (0);
							wifiConfig.AllowedAuthAlgorithms.Clear ();
							wifiConfig.AllowedPairwiseCiphers.Set (2);
							wifiConfig.AllowedPairwiseCiphers.Set (1);
							wifiConfig.AllowedGroupCiphers.Set (0);
							wifiConfig.AllowedGroupCiphers.Set (1);
							wifiConfig.AllowedGroupCiphers.Set (3);
							wifiConfig.AllowedGroupCiphers.Set (2);
						}

						// AddNetwork returns the saved network's id, or -1 on failure; only an
						// accepted configuration is saved and returned, with its id.
						if ((wifiConfig.NetworkId = wifiManager.AddNetwork (wifiConfig)) != -1) {
							wifiManager.SaveConfiguration ();
							result = wifiConfig;
						}
					}
				}
			}

			return result;
		}

		private void StartScanTask()
		{
			Task.Factory.StartNew (() => {
				AVWifiManager.firstScanCompleted = false;

				while (!cancellationTokenSource.IsCancellationRequested)
				{
					lock (managerLock) {
						if(this.wifiManager.IsWifiEnabled) {
							this.wifiManager.StartScan ();

							if (!AVWifiManager.firstScanCompleted) {
								// Only the first pass holds the lock for this fixed 10 s pause;
								// the flag is then set whether or not a scan result has arrived.
								cancellationTokenSource.Token.WaitHandle.WaitOne (WAIT_FOR_FIRST_SCAN_COMPLETE_TIMEOUT);
							}

							AVWifiManager.firstScanCompleted = true;
						}
					}

					if(!cancellationTokenSource.IsCancellationRequested)
					{
						// Waits outside the lock, so Connect and the other adapter calls can run
						// between passes.
						cancellationTokenSource.Token.WaitHandle.WaitOne (SCAN_REPEAT_INTERVAL);
					}
				} 
			});
		}

		/// <summary>
		/// Must be called while holding managerLock, since Monitor.Wait throws otherwise. Returns
		/// the flag, so a timeout gives false.
		/// </summary>
		private bool WaitForFirstScanComplete(int timeout)
		{
			var limit = DateTime.UtcNow + TimeSpan.FromMilliseconds (timeout);
			// Polls once a second until the flag is set or the timeout passes, so it can overshoot
			// by up to a second. Connect holds managerLock, which each pause gives up, so that the
			// scan task can take it and set the flag.
			while (!AVWifiManager.firstScanCompleted && (DateTime.UtcNow < limit)) {
				Monitor.Wait (managerLock, 1 * 1000);
			}

			return AVWifiManager.firstScanCompleted;  
		}
	}
}
