/*
 * Waits three seconds on the given Android handler, then on a background task scans visible WiFi
 * networks for one whose SSID starts with "Quantix", joins it, and checks FTP by listing a remote
 * directory and uploading a short UTF-8 text file. Outcomes are only written to the logger, never
 * returned. When the network tried differs from the one the device was on, the task asks to rejoin
 * the original network afterwards.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Support.V4.Content;
using com.ixberel.portable.EmbeddedWebServer;
using com.ixberel.portable;
using com.ixberel.portable.ftp;
using com.ixberel.portable.wifi;

namespace com.ixberel.pgcs.Quantix
{
	internal static class WifiFTPTest
	{
		const string TEST = "This is just a string to put into a file to see if we can write via FTP";

		const string FTP_HOST = "ftp://192.168.5.1/%2f";
		const string URL_TEST = "ftp://192.168.5.1/%2fmnt/storage/missions/do/test.txt";
		const string USER_NAME = "root";
		const string PASSWORD = "";

		static void TestAirVehicleConnection(Handler handler)
		{
			// The 3000 ms delay runs on the handler, then the work moves onto a task, since the
			// WiFi connect below is given a 120000 ms timeout.
			handler.PostDelayed(() =>
			{
				Task.Factory.StartNew(() =>
				{
					// Search for the AIr Vehicle, try to connect & login.
					string originalSSID = null;
					string lastQuantixTried = null;
					var wifiMgr = EwsComposer.Container.GetInstance<IWifiManager>();
					try
					{
						if (wifiMgr != null)
						{
							// Captured before any connect so the finally block can restore it; it
							// stays null when there is no WiFi manager, which skips the restore.
							originalSSID = wifiMgr.CurrentSSID;
							foreach (var ssid in wifiMgr.AvailableNetworkSSIDs)
							{
								if (ssid.StartsWith("Quantix"))
								{
									// Set before connecting so that a failed or throwing connect
									// still leads to the restore in finally.
									lastQuantixTried = ssid;
									var result = wifiMgr.Connect(ssid, "<wifi-password>", 120000);
									if (result == ConnectionStatus.Success)
									{
										var ftpMgr = EwsComposer.Container.GetInstance<IFtpManager>();
										if (ftpMgr != null)
										{
											var ftpClient = ftpMgr.GetClient();
											// A null result counts as failure; only a non-null
											// listing leads to the upload.
											var testDirResult = ftpClient.EnumerateDirectories("ftp://192.168.5.1/%2fmnt/storage/manifests/do/", USER_NAME, PASSWORD, SearchType.Directories, false);
											if (testDirResult != null)
											{
												var thetest = new MemoryStream(Encoding.UTF8.GetBytes(TEST));
												var uploadResults = ftpClient.UploadFile(thetest, URL_TEST, USER_NAME, PASSWORD, false);
												if (uploadResults == Status.Success)
												{
													Logger.Instance.LogMessage("FTP works.");
												}
												else
												{
													Logger.Instance.LogMessage("FTP upload failed.");
												}
												// Only the first matching network is tried, because
												// every branch after the connect attempt breaks out
												// of the loop.
												break;
											}
											else
											{
												Logger.Instance.LogMessage("FTP dir enumeration failed.");
												break;
											}
										}
										else
										{
											Logger.Instance.LogMessage("No FTP Manager");
											break;
										}
									}
									else
									{
										Logger.Instance.LogMessage("Unable to connect WiFi");
										break;
									}
								}
							}
						}
						else
						{
							Logger.Instance.LogMessage("No WiFi Manager");
						}
					}
					catch (Exception ex)
					{
						Logger.Instance.LogException(ex);
					}
					finally
					{
						// Skipped when the device was already on the tried network, e.g. original
						// "Quantix1" and tried "Quantix1", so no reconnect happens.
						if (originalSSID != null && lastQuantixTried != null && !originalSSID.Equals(lastQuantixTried))
						{
							try
							{
								// Go back to user's original WiFi network
								wifiMgr.Connect(originalSSID, "", 120000);
							}
							catch (Exception ex)
							{
								// A failed rejoin is only logged, so the task still ends without
								// throwing.
								Logger.Instance.LogException(ex);
							}
						}
					}
				});

			}, 3000);
		}
	}
}
