/*
 * Forwards engineering packets from one remote XBee device to the engineering GUI controller and
 * keeps receive statistics. The constructor installs a BoomEngGuiXBeePacketParser with this
 * vehicle as its listener, so packets it parses reach OnVehicleReceivedEngineeringMessage. The
 * controller is taken from the EwsComposer container and must be an EngGUIController, or the cast
 * throws. Packets from the matching 64-bit address lose their first five bytes and are sent on.
 * They are then counted, and roughly every three seconds a messages-per-second rate is recorded.
 */
using System;
using com.ixberel.pgcs.Quantix;
using com.ixberel.portable.boom;
using com.ixberel.portable.EmbeddedWebServer;
using com.ixberel.portable.gcs;
using com.ixberel.portable.XBee;
using Kveer.XBeeApi;
using Kveer.XBeeApi.Models;

namespace com.ixberel.portable.boom.vehicle
{
    public class BoomEngGuiVehicle : BoomVehicleBase, IXBeePacketParserEngListener
    {
        private DateTime timeOfNextRateCalculation;
        private readonly EngGUIController controller;
        private readonly BoomEngGuiXBeePacketParser engGuiXBeePacketParser;
        private long engMessageCount;
        /// <summary>
        /// Snapshot of engMessageCount at the last rate calculation; the difference is the number
        /// of messages in the current window.
        /// </summary>
        private long messageCountLatch;

        public BoomEngGuiVehicle(int radioMonitorId, IXBeeRadio xBeeRadio, XBee64BitAddress remoteAddress64,
            XBee16BitAddress remoteAddress16,
            com.ixberel.pgcs.IStorageManager storageManager, IRadioManager radioManager) : base(radioMonitorId, xBeeRadio,
            remoteAddress64, remoteAddress16, storageManager, radioManager)
        {
            packetParser = new BoomEngGuiXBeePacketParser(radioMonitorId, this);
            engGuiXBeePacketParser = (BoomEngGuiXBeePacketParser) packetParser;
            controller = (EngGUIController) EwsComposer.Container.GetInstance<com.ixberel.portable.application.framework.IAppController>();
            engMessageCount = 0;
            messageCountLatch = engMessageCount;
            SetNextRateCalculationTime();
        }

        private void SetNextRateCalculationTime()
        {
            timeOfNextRateCalculation = DateTime.UtcNow + TimeSpan.FromMilliseconds(3000);
        }

        public void OnVehicleReceivedEngineeringMessage(XBeeMessage packet)
        {
            // Addresses are compared by their string form, so packets from any other device are
            // ignored and not counted.
            if (packet.RemoteDevice.Get64BitAddress().ToString().Equals(remoteXBeeDevice.Get64BitAddress().ToString()))
            {
                // Packets shorter than the five-byte header are dropped before counting; a packet
                // of exactly five bytes sends an empty array.
                if (packet.Data == null || packet.Data.Length < 5)
                {
                    return;
                }
                var length = packet.Data.Length - 5;
                var data = new byte[length];
                Array.Copy(packet.Data, 5, data, 0, length);
                controller.SendMessageToEngGUIApplication(data, DisplayName);

                var now = DateTime.UtcNow;
                if (now > timeOfNextRateCalculation)
                {
                    // The window since the last reset is 3000 ms plus this overshoot. For example,
                    // 90 messages with the check running 300 ms late gives 90*1000/3300 = 27.27,
                    // rounded to 27.
                    var ms = (now - timeOfNextRateCalculation).TotalMilliseconds;
                    var messagesPerSecond = Math.Round(((engMessageCount - messageCountLatch) * 1000d) /
                                                       (3000 + ms));
                    UnconditionallyUpdateReceivedDataModel("eng_messages_received_per_second",
                        messagesPerSecond.ToString());
                    SetNextRateCalculationTime();
                    messageCountLatch = engMessageCount;
                }

                // The increment comes after the rate check, so the current message is counted in
                // the next window.
                engMessageCount++;
                UnconditionallyUpdateReceivedDataModel("eng_messages_received", engMessageCount);
            }
        }
    }
}
