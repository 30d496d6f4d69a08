/*
 * Builds a vehicle on BoomVehicleBase and installs a BoomXBeePacketParser that shares its radio
 * monitor id.
 */
using Kveer.XBeeApi.Models;

using com.ixberel.portable.XBee;
using com.ixberel.portable.gcs;
using com.ixberel.pgcs;

namespace com.ixberel.pgcs.Quantix
{

	/// <summary>
	/// Boom vehicle.
	/// </summary>
	public class BoomVehicle : BoomVehicleBase
	{
		#region ** Constructors and Finalizer

		public BoomVehicle(int radioMonitorId, IXBeeRadio xBeeRadio, XBee64BitAddress remoteAddress64, XBee16BitAddress remoteAddress16, IStorageManager storageManager, IRadioManager radioManager) : base(radioMonitorId, xBeeRadio, remoteAddress64, remoteAddress16, storageManager, radioManager)
		{
			// The parser receives this vehicle, so it is created only after the base constructor
			// has run.
			this.packetParser = new BoomXBeePacketParser(radioMonitorId, this);
		}

		#endregion
	}
}
