/*
 * Monitors XBee radios for Boom vehicles by plugging a BoomXBeePacketParser into the shared XBee
 * monitor base, and lets callers read and change the radio channel mask. A change sends a "CM" AT
 * command to the one attached radio. Only on an Ok reply is the mask stored in the desired
 * connection configuration, which the getter returns.
 */
using System;
using System.Linq;

using com.ixberel.portable;
using com.ixberel.portable.XBee;
using com.ixberel.portable.serial;
using com.ixberel.portable.gcs;
using com.ixberel.portable.IsolatedStorage;

using Kveer.XBeeApi;
using Kveer.XBeeApi.Exceptions;
using Kveer.XBeeApi.Utils;
using Kveer.XBeeApi.Models;

namespace com.ixberel.pgcs.Quantix
{
    public class BoomRadioMonitor : XBeeRadioMonitorBase
    {
        protected HexUtils hexUtils = new HexUtils();

        public BoomRadioMonitor(
            IAvSerialPortManager serialPortManager,
            Kveer.XBeeApi.Connection.IXBeeConnectionConfiguration desiredXBeeConnectionConfiguration,
            IIsolatedAppStorage isolatedAppStorage)
            : base(serialPortManager, desiredXBeeConnectionConfiguration, isolatedAppStorage)
        {
            // The monitor registers itself as listener of its own parser, while
            // CreateXBeePacketParser builds the same parser type for any other listener; both are
            // keyed by this monitor's RadioMonitorId.
            packetParser = new BoomXBeePacketParser(this.RadioMonitorId, this);
        }

        public bool SetCountryChannelMask(String channelMask)
        {
            bool result = false;

            if (String.IsNullOrEmpty(channelMask))
            {
                return result;
            }

            var radios = GetXBeeRadios();
            // Nothing is sent unless exactly one radio is attached, so with zero radios or several
            // the call returns false.
            IXBeeRadio activeRadio = (radios != null && radios.Count == 1) ? radios.ToArray()[0] : null;

            if (activeRadio != null)
            {
                Logger.Instance.LogMessage("==== Attempt to Change Radio Channel Mask -> Found Active Radio to: " + channelMask);

                Logger.Instance.LogMessage("==== Sending Channel Mask AT command to active radio with ChannelMask: " + channelMask);
                // The mask is passed as hex text and converted to bytes by HexUtils before it goes
                // out as the CM parameter.
                AtCommandResponse response = activeRadio.Device.SetParameter("CM", hexUtils.HexStringToByteArray(channelMask));
                // Only an Ok status updates the stored mask; any other status keeps the previous
                // value and returns false.
                if (response.Status == AtCommandStatus.Ok)
                {
                    // Update countryChannelMask
                    desiredXBeeConnectionConfiguration.ChannelMask = channelMask;
                    result = true;
                    Logger.Instance.LogMessage("==== AT Command to set Channel Mask: SUCCESS");
                }
                else
                {
                    Logger.Instance.LogMessage("==== AT Command to set Channel Mask: FAILED with response: " + response.Status.ToString());
                }
            }

            return result;
        }

        public String GetCountryChannelMask()
        {
            // Returns the stored desired mask, which is the last mask set successfully or
            // otherwise the configured value; the radio is not queried.
            return desiredXBeeConnectionConfiguration.ChannelMask;
        }

        public override IXBeePacketParser CreateXBeePacketParser(IXBeePacketParserListener xBeePacketParserListener)
        {
            return new BoomXBeePacketParser(this.RadioMonitorId, xBeePacketParserListener);
        }
    }
}
