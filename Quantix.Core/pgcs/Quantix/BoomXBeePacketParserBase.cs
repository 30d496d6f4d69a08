namespace com.ixberel.pgcs.Quantix
{
    using System;
    using System.Collections.Generic;
    using com.ixberel.portable.XBee;
    using Kveer.XBeeApi.Models;

    /// <summary>Base class for receiving XBee packets in the API format and decoding them into dictionaries.</summary>
    public abstract class BoomXBeePacketParserBase : BoomParserBase, IXBeePacketParser
    {
        private const byte AIRCRAFT_TYPE_BOOM = 0;

        /// <summary>Count of bytes at the start of the packet to throw away (message id and sometimes version and type).</summary>
        protected const int HEADER_ZERO_START_OF_DATA_OFFSET = 7;

        private readonly IXBeePacketParserListener listener;

        private readonly int radioMonitorId;

        /// <summary>
        /// Initializes a new instance of the BoomXBeePacketParserBase class.
        /// </summary>
        /// <param name="radioMonitorId"> Radio Monitor Id.</param>
        /// <param name="listener"> Packet Parser Listener.</param>
        protected BoomXBeePacketParserBase(int radioMonitorId, IXBeePacketParserListener listener)
        {
            this.radioMonitorId = radioMonitorId;
            this.listener = listener;
        }

        /// <summary> Parse vehicle heart beat message. </summary>
        /// <param name="packet"> XBee Message.</param>
        /// <returns> Return true if parsed the data.</returns>
        public virtual bool ParsePacket(XBeeMessage packet)
        {
            IDictionary<string, string> values = null;
            var rawData = packet.Data;

            // Packets shorter than the 8-byte minimum are rejected before decoding. This matches
            // the check in DecodeMessageName and keeps the header reads at indexes 0-6 in range.
            if (rawData.Length < 8)
            {
                return false;
            }

            var messageName = this.DecodeMessageName(rawData);

            // Ids that decode to a name with no parser here, such as EngineeringGui1, leave values
            // null. FinishParsing then returns false without notifying anyone.
            switch (messageName)
            {
                case MessageName.VehicleLocation:
                    values = ParseVehicleLocation0202(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.PictureInformation:
                    values = ParsePictureInformation0203(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.LaunchReadiness:
                    values = ParseLaunchReadiness0204(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.OperatorInterfaceCommandEcho:
                    values = ParseOperatorInterfaceEcho0205(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.HealthStatus:
                    values = ParseHealthStatus0206(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.GpsStatus:
                    values = ParseGpsStatus0207(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.GpsData:
                    values = ParseGpsData0501(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.VersionNumbers:
                    values = ParseVersionNumbers0208(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.AircraftStatus:
                    values = ParseAircraftStatus0209(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.EngGUIAircraftState:
                    values = ParseEngGUIAircraftState0306(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.VehicleHeartbeat:
                    values = ParseVehicleHeartbeat0201(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.BatteryHealth:
                    values = ParseBatteryStatus030B(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.MagCalMatrix:
                    values = ParseMagCalMatrix0316(rawData, HEADER_ZERO_START_OF_DATA_OFFSET);
                    break;

                case MessageName.Unknown:
                    // Not a recognized message
                    break;

                default:
                    // Not an expected message
                    break;
            }

            return this.FinishParsing(messageName, values, packet);
        }

        /// <summary> If able to dictionary object, notify listener.</summary>
        /// <param name="messageId"> Message Id.</param>
        /// <param name="dictionary"> Dictionary Object.</param>
        /// <param name="packet"> XBeeMessage Object.</param>
        /// <returns> Return true if data properly parsed.</returns>
        protected bool FinishParsing(MessageName messageId, IDictionary<string, string> dictionary, XBeeMessage packet)
        {
            // Nothing is reported unless a parser produced a map. The ternaries below always take
            // the first branch because of this check.
            if (messageId != MessageName.Unknown && dictionary != null)
            {
                string isBroadcast = packet.IsBroadcast ? "true" : "false";
                var rawData = packet.Data;
                var versionNumber = messageId != MessageName.Unknown ? rawData[3] : (byte)0;
                var typeNumber = messageId != MessageName.Unknown ? rawData[4] : (byte)0;

                // These keys are added with Add, so if a parser already put any of the same keys
                // in its map, Add throws an ArgumentException.
                AddRadioIds(dictionary, packet.LocalDevice.DeviceId, packet.RemoteDevice.DeviceId);
                dictionary.Add("is_broadcast", isBroadcast);
                dictionary.Add("vehicle_type", typeNumber.ToString());

                // Add remote address to check for Vehicle to GCS binding information at a low level
                dictionary.Add("remote_device_address64", packet.RemoteDevice.Get64BitAddress().ToString());
                dictionary.Add("remote_device_address16", packet.RemoteDevice.Get16BitAddress().ToString());

                dictionary.Add("message_version", versionNumber.ToString());
                // The cast requires the parser to return a type that implements
                // IReadOnlyDictionary, such as Dictionary; any other type makes the cast throw
                // InvalidCastException.
                var readOnlyDictionary = (IReadOnlyDictionary<string, string>)dictionary;
                // Heartbeat, picture and mag-cal maps each go to their own callback. Every other
                // parsed message goes to the generic model update.
                if (messageId == MessageName.VehicleHeartbeat)
                {
                    this.listener.OnVehicleHeartbeatDetected(readOnlyDictionary);
                }
                else if (messageId == MessageName.PictureInformation)
                {
                    this.listener.OnVehicleReceivedPictureInformation(readOnlyDictionary);
                }
                else if (messageId == MessageName.MagCalMatrix)
                {
                    this.listener.OnVehicleReceivedMagCalMatrix(readOnlyDictionary);
                }
                else
                {
                    this.listener.OnVehicleReceivedModelUpdate(readOnlyDictionary);
                }

                return true;
            }

            return false;
        }

        private void AddRadioIds(IDictionary<string, string> dictionary, int localId, int remoteId)
        {
            dictionary.Add("local_radio_id", localId.ToString());
            dictionary.Add("remote_radio_id", remoteId.ToString());
            dictionary.Add("radio_monitor_id", radioMonitorId.ToString());
        }

        /// <summary> This will decode the raw data of the specified type. If not known return MessageName.Unknown. </summary>
        /// <param name="payload"> Raw data to decode.</param>
        /// <returns> Returns message name.</returns>
        protected MessageName DecodeMessageName(IReadOnlyList<byte> payload)
        {
            var messageType = MessageName.Unknown;

            // Sanity test, make sure message sizes at least large enough to encode at TLV
            const int minimumPayloadSize = 8;
            if (payload.Count >= minimumPayloadSize) 
            {
                var typeLow = payload[0];
                var typeHigh = payload[1];
                var version = payload[2];

                const byte expectedTypeLow = 0xFE;
                const byte expectedTypeHigh = 0xF7;
                const byte expectedVersionMessage = 0x00;

                // Check standard packet header
                if (typeLow == expectedTypeLow && typeHigh == expectedTypeHigh && version == expectedVersionMessage)
                {
                    // Based off of the firmware source code
                    typeHigh = payload[6];
                    typeLow = payload[5];

                    // Enum.TryParse accepts any integer string, including one with no named
                    // member, so an unlisted id comes back as an unnamed MessageName value. The
                    // switch then sends it to the default branch.
                    Enum.TryParse(((typeHigh << 8) + typeLow).ToString(), out messageType);
                }
            }

            return messageType;
        }
    }
}
