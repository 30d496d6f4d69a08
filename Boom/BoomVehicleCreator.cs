/*
 * Turns a JSON object of string pairs into a BoomVehicle. CreateVehicle reads the radio ids and
 * both remote addresses, and gets the local radio from the Boom radio manager. It then builds the
 * vehicle, binds the radio when needed and passes the whole dictionary as the first heartbeat. A
 * missing field or a radio that is not an XBeeRadio yields null.
 */
using System;
using System.Collections.Generic;

using Kveer.XBeeApi.Models;

using com.ixberel.portable.XBee;
using com.ixberel.portable.gcs;
using Newtonsoft.Json;


namespace com.ixberel.pgcs.Quantix
{

	/// <summary>
	/// Boom vehicle creator.
	/// </summary>
	public class BoomVehicleCreator : IVehicleCreator
	{
		#region ** Variables

		private readonly BoomRadioManager boomRadioManager;
		private readonly IStorageManager storageManager;

		#endregion 

		#region ** Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="BoomVehicleCreator"/> class.
		/// </summary>
		public BoomVehicleCreator(IRadioManager radioManager, IStorageManager storageManager)
		{
			// The cast throws InvalidCastException if the manager passed in is not a
			// BoomRadioManager.
			this.boomRadioManager = (BoomRadioManager)radioManager;
			this.storageManager = storageManager;
		}

		#endregion

		#region  ** Methods

		/// <summary>
		/// Creates the vehicle.
		/// Creates a vehicle object based on the specified payload.
		/// </summary>
		/// <returns>The vehicle.</returns>
		/// <param name="jsonPayload">Json payload.</param>
		public IVehicle CreateVehicle (string jsonPayload)
		{
			var dictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonPayload);

			if (dictionary != null) 
			{
				string valueString;
				int radioMonitorId = 0;
				int localRadioId = 0;
				XBee64BitAddress remoteAddress64 = null;
				XBee16BitAddress remoteAddress16 = null;

				// Keys are read in a nested chain, so a missing key skips every key after it; for
				// example, without local_radio_id neither address is parsed.
				if(dictionary.TryGetValue("radio_monitor_id", out valueString))
				{
					radioMonitorId = System.Convert.ToInt32(valueString);

					if(dictionary.TryGetValue("local_radio_id", out valueString))
					{
						localRadioId = System.Convert.ToInt32(valueString);

						if(dictionary.TryGetValue("remote_device_address64", out valueString)) 
						{
							remoteAddress64 = new XBee64BitAddress(valueString);

							if(dictionary.TryGetValue("remote_device_address16", out valueString)) 
							{
								remoteAddress16 = new XBee16BitAddress(valueString);
							}
						}
					}
				}

				// Zero stands for absent, so an id of 0 in the payload is rejected the same way as
				// a missing key.
				if(radioMonitorId != 0 && localRadioId != 0 && remoteAddress64 != null && remoteAddress16 != null)
				{
					var radio = boomRadioManager.GetRadio(radioMonitorId, localRadioId);

					if (radio is XBeeRadio) 
					{
						var vehicle = new BoomVehicle (radioMonitorId, (IXBeeRadio)radio, remoteAddress64, remoteAddress16, storageManager, boomRadioManager);
						//bind if necessary.
						vehicle.ConditionallyBindRadio (radio);

						vehicle.OnVehicleHeartbeatDetected (dictionary);

						return vehicle;
					}
				}
			}

			return null;
		}

		#endregion
	}
}
