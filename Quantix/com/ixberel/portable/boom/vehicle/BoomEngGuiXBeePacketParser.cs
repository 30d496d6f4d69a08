/*
 * Parser for engineering-GUI vehicles. It runs the base parsing, then always hands the packet to
 * the engineering listener. A helper decodes a 0201 record as a 4-byte little-endian GCS address
 * followed by a 20-byte UTF-8 name.
 */
using System;
using System.Collections.Generic;
using com.ixberel.pgcs.Quantix;
using com.ixberel.portable.XBee;
using Kveer.XBeeApi;
using Kveer.XBeeApi.Models;

namespace com.ixberel.portable.boom.vehicle
{
    public class BoomEngGuiXBeePacketParser : BoomXBeePacketParserBase
    {
        private readonly IXBeePacketParserEngListener engListener;

        public BoomEngGuiXBeePacketParser(int radioMonitorId, IXBeePacketParserEngListener listener)
            : base(radioMonitorId, listener)
        {
            engListener = listener;
        }

        public override bool ParsePacket(XBeeMessage packet)
        {
            // The base's return value is discarded; this method reports true for every packet.
            base.ParsePacket(packet);
            engListener.OnVehicleReceivedEngineeringMessage(packet);
            return true;
        }

        protected IDictionary<string, string> ParseEngineeringGui0201(byte[] payload, int offset)
        {
            var messageId = 201.ToString();
            // "X4" yields at least four hex digits, and the loop pads to eight, so 0x1A2B becomes
            // "00001A2B". The payload needs offset+24 bytes, or the name copy throws
            // IndexOutOfRangeException.
            var gcs32 = ExtractLittleEndianUint32(payload, offset).ToString("X4");
            var lengthNeeded = 8 - gcs32.Length;
            for (var i = 0; i < lengthNeeded; i++)
            {
                gcs32 = "0" + gcs32;
            }
            var nameBytes = new byte[20];
            for (var i = 0; i < 20; i++)
            {
                nameBytes[i] = payload[offset + i + 4];
            }
            // Only trailing NUL bytes are trimmed; NULs inside the name remain.
            var deviceName = System.Text.Encoding.UTF8.GetString(nameBytes, 0, 20).TrimEnd('\0');
            Dictionary<string, string> dictionary = new Dictionary<string, string>
            {
                {"message_id", messageId},
                {"vehicle_bound_gcs_address32", gcs32},
                {"vehicle_name", deviceName}
            };
            return dictionary;
        }
    }

    public interface IXBeePacketParserEngListener : IXBeePacketParserListener
    {
        void OnVehicleReceivedEngineeringMessage(XBeeMessage packet);
    }
}
