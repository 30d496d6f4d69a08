using System.Collections.Generic;
using Kveer.XBeeApi.Models;

namespace com.ixberel.portable.XBee
{
    /// <summary>
    /// Decodes one received packet and hands the result to its listener; false when the packet
    /// is not understood.
    /// </summary>
    public interface IXBeePacketParser
    {
        bool ParsePacket(XBeeMessage packet);
    }

    /// <summary>
    /// Receives decoded packets as key/value maps, by kind.
    /// </summary>
    public interface IXBeePacketParserListener
    {
        void OnVehicleHeartbeatDetected(IReadOnlyDictionary<string, string> parameters);
        void OnVehicleReceivedPictureInformation(IReadOnlyDictionary<string, string> parameters);
        void OnVehicleReceivedMagCalMatrix(IReadOnlyDictionary<string, string> parameters);
        void OnVehicleReceivedModelUpdate(IReadOnlyDictionary<string, string> parameters);
    }
}
