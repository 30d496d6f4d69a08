/*
 * Decodes binary vehicle messages into flat string dictionaries keyed by field name, with one
 * protected parse method per message type. Each method takes the payload array and the offset
 * where the message body starts. It reads fixed byte positions from there using the little-endian
 * helpers at the end of the class, then scales or formats the numbers. Every parser except the
 * 0501 GPS one adds a "message_id" entry. Some parsers check the remaining length and use defaults
 * for optional trailing fields. Others catch any exception, log it and return null, so callers
 * must handle a null dictionary; no instance state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;

using com.ixberel.portable;

namespace com.ixberel.pgcs.Quantix
{
    /// <summary>
    /// Abstract, so these parsers are reached only through a derived class that supplies the
    /// payload and the offset for each message.
    /// </summary>
    public abstract class BoomParserBase
    {
        /// <summary>
        /// Width of the fixed vehicle name field in the heartbeat, which occupies bytes 4 to 23
        /// after the offset.
        /// </summary>
        public const int VEHICLE_NAME_LENGTH = 20;

        // Protected fields
        protected const int PACKET_MIN_LENGTH = 8;

        /// <summary>
        /// Width of each fixed text slot in the version-numbers message; the heartbeat parser also
        /// uses it as the starting capacity of its SSID builder.
        /// </summary>
        protected const int VERSION_NUMBER_LENGTH = 12;

        /// <summary>
        /// Standard numeric format strings: "N" formats with the current culture's group and
        /// decimal separators and the given number of decimals, and "X" gives uppercase hexadecimal
        /// padded to at least the given digit count.
        /// </summary>
        protected const string N8 = "N8";
        protected const string N2 = "N2";
        protected const string N1 = "N1";
        protected const string X4 = "X4";
        protected const string X6 = "X6";

        /// <summary>
        /// Equals 180/π, so multiplying a radian value by it gives degrees.
        /// </summary>
        protected const double RADIANS_TO_DEGREES = 57.29577951308232;

        // Protected methods
        protected IDictionary<string, string> ParseVehicleLocation0202(byte[] payload, int offset)
        {
            string messageId = 202.ToString();

            // Latitude and longitude arrive as signed 32-bit radians times 1e8 and are output in
            // degrees; for example, a raw 100000000 is 1.0 rad and formats as 57.29577951, with
            // culture separators.
            string latitudeRadians = (RADIANS_TO_DEGREES * ExtractLittleEndianInt32(payload, offset) / 100000000.0).ToString(N8);
            string longitudeRadians = (RADIANS_TO_DEGREES * ExtractLittleEndianInt32(payload, offset + 4) / 100000000.0).ToString(N8);
            // Altitude is a signed 16-bit value in tenths, so a raw 1234 becomes "123.4".
            string altitudeMeters = (ExtractLittleEndianInt16(payload, offset + 8) / 10.0).ToString(N1);
            // Heading is signed 16-bit radians times 10000, converted to degrees; a raw 15708
            // gives about 90.0002.
            string headingRadians = (RADIANS_TO_DEGREES * (ExtractLittleEndianInt16(payload, offset + 10) / 10000.0)).ToString(N8);

            Dictionary<string, string> parsedValues = new Dictionary<string, string>();
            parsedValues.Add("message_id", messageId);
            parsedValues.Add("lat", latitudeRadians);
            parsedValues.Add("lon", longitudeRadians);
            parsedValues.Add("alt", altitudeMeters);
            parsedValues.Add("heading", headingRadians);
            
            return parsedValues;
        }

        /// <summary>
        /// Layout from the offset: a 2-byte unsigned capture index, then five latitude/longitude
        /// pairs (four corners and a cfov point), then one pixel colour byte, 43 bytes in all.
        /// </summary>
        protected IDictionary<string, string> ParsePictureInformation0203(byte[] payload, int offset)
        {
            string messageId = 203.ToString();

            // decode unsigned 16 bit integer version
            string captureIndex = ExtractLittleEndianUint16(payload, offset).ToString();
            
            // Each pair is 8 bytes and begins right after the index, so corner n latitude sits at
            // offset 2 + 8(n−1) and its longitude 4 bytes later.
            string corner1_latitude = (RADIANS_TO_DEGREES * ExtractLittleEndianInt32(payload, offset + 2) / 100000000.0).ToString(N8);
            string corner1_longitude = (RADIANS_TO_DEGREES * ExtractLittleEndianInt32(payload, offset + 6) / 100000000.0).ToString(N8);
            string corner2_latitude = (RADIANS_TO_DEGREES * ExtractLittleEndianInt32(payload, offset + 10) / 100000000.0).ToString(N8);
            string corner2_longitude = (RADIANS_TO_DEGREES * ExtractLittleEndianInt32(payload, offset + 14) / 100000000.0).ToString(N8);
            string corner3_latitude = (RADIANS_TO_DEGREES * ExtractLittleEndianInt32(payload, offset + 18) / 100000000.0).ToString(N8);
            string corner3_longitude = (RADIANS_TO_DEGREES * ExtractLittleEndianInt32(payload, offset + 22) / 100000000.0).ToString(N8);
            string corner4_latitude = (RADIANS_TO_DEGREES * ExtractLittleEndianInt32(payload, offset + 26) / 100000000.0).ToString(N8);
            string corner4_longitude = (RADIANS_TO_DEGREES * ExtractLittleEndianInt32(payload, offset + 30) / 100000000.0).ToString(N8);
            string cfov_latitude = (RADIANS_TO_DEGREES * ExtractLittleEndianInt32(payload, offset + 34) / 100000000.0).ToString(N8);
            string cfov_longitude = (RADIANS_TO_DEGREES * ExtractLittleEndianInt32(payload, offset + 38) / 100000000.0).ToString(N8);

            // The single colour byte is reported as its decimal value, 0 to 255.
            string pixelColor = payload[offset + 42].ToString();

            Dictionary<string, string> parsedValues = new Dictionary<string, string>();
            parsedValues.Add("message_id", messageId);
            parsedValues.Add("current_picture_index", captureIndex);
            parsedValues.Add("corner1_latitude", corner1_latitude);
            parsedValues.Add("corner1_longitude", corner1_longitude);
            parsedValues.Add("corner2_latitude", corner2_latitude);
            parsedValues.Add("corner2_longitude", corner2_longitude);
            parsedValues.Add("corner3_latitude", corner3_latitude);
            parsedValues.Add("corner3_longitude", corner3_longitude);
            parsedValues.Add("corner4_latitude", corner4_latitude);
            parsedValues.Add("corner4_longitude", corner4_longitude);
            parsedValues.Add("cfov_latitude", cfov_latitude);
            parsedValues.Add("cfov_longitude", cfov_longitude);
            parsedValues.Add("pixel_color", pixelColor);

            return parsedValues;
        }

        protected IDictionary<string, string> ParseLaunchReadiness0204(byte[] payload, int offset)
        {
            string messageId = 204.ToString();

            // launch_ready is true only when the status byte is zero. The next two bytes hold the
            // fail-code word, which is reported as unsigned decimal whatever the status.
            bool launchReady = payload[offset] == 0;
            string facString = ExtractLittleEndianUint16(payload, offset + 1).ToString();

            Dictionary<string, string> parsedValues = new Dictionary<string, string>();
            parsedValues.Add("message_id", messageId);
            parsedValues.Add("launch_ready", launchReady ? "true" : "false");
            parsedValues.Add("launch_ready_fail_codes", facString);

            return parsedValues;
        }

        protected IDictionary<string, string> ParseOperatorInterfaceEcho0205(byte[] payload, int offset)
        {
            string messageId = 205.ToString();

            // The byte is cast to the enum without a range check, so a value with no named member
            // still comes back and ends up in the switch's default branch.
            var opCommand = GetOperatorCommand(payload[offset]);
            Logger.Instance.LogMessage("Operator Command Echo: " + opCommand.ToString());

            string commandEcho = "";
            string commandEchoAck = "true";

            // Each named command maps to a fixed text that becomes the result key with value
            // "true". Unknown and unnamed values leave the text empty and set the value to
            // "false".
            switch (opCommand)
            {
                case OperatorCommand.Unknown:
                    commandEchoAck = "false";
                    break;
                case OperatorCommand.Launch:
                    commandEcho = "launch";
                    break;
                case OperatorCommand.EStop:
                    commandEcho = "estop";
                    break;
                case OperatorCommand.Shutdown:
                    commandEcho = "shutdown";
                    break;
                case OperatorCommand.LandNow:
                    commandEcho = "land_now";
                    break;
                case OperatorCommand.LoadMission:
                    commandEcho = "load_mission";
                    break;
                case OperatorCommand.LowPower:
                    commandEcho = "low_power";
                    break;
                case OperatorCommand.Preflight:
                    commandEcho = "preflight";
                    break;
                case OperatorCommand.VersionNumbers:
                    commandEcho = "version_numbers";
                    break;
                case OperatorCommand.VehicleStatus:
                    commandEcho = "aircraft_status";
                    break;
                case OperatorCommand.SetXbeeId:
                    commandEcho = "set_xbee_id";
                    break;
                case OperatorCommand.SetCountryCode:
                    commandEcho = "set_country_code";
                    break;
                case OperatorCommand.PreflightPitot:
                    commandEcho = "preflight_pitot";
                    break;
                case OperatorCommand.PreflightServos:
                    commandEcho = "preflight_servos";
                    break;
                case OperatorCommand.PreflightHeadingNorth:
                    commandEcho = "preflight_hdg_north";
                    break;
                case OperatorCommand.PreflightHeadingEast:
                    commandEcho = "preflight_hdg_east";
                    break;
                case OperatorCommand.PreflightHeadingSouth:
                    commandEcho = "preflight_hdg_south";
                    break;
                case OperatorCommand.PreflightHeadingWest:
                    commandEcho = "preflight_hdg_west";
                    break;
                case OperatorCommand.ReturnToHome:
                    commandEcho = "return_to_home";
                    break;
                case OperatorCommand.MagCalStart:
                    commandEcho = "start_mag_cal";
                    break;
                case OperatorCommand.MagCalStop:
                    commandEcho = "stop_mag_cal";
                    break;
                case OperatorCommand.MagCalGet:
                    commandEcho = "get_mag_cal";
                    break;
                case OperatorCommand.MagCalSave:
                    commandEcho = "save_mag_cal";
                    break;
                case OperatorCommand.IasCalStart:
                    commandEcho = "start_ias_cal";
                    break;
                case OperatorCommand.IasCalSave:
                    commandEcho = "save_ias_cal";
                    break;
                case OperatorCommand.ServoCal:
                    commandEcho = "servo_cal";
                    break;
                case OperatorCommand.ServoCmd:
                    commandEcho = "servo_cmd";
                    break;
                case OperatorCommand.MotorCmd:
                    commandEcho = "motor_cmd";
                    break;
                case OperatorCommand.GpsAntSwitch:
                    commandEcho = "gps_ant_switch";
                    break;
                case OperatorCommand.GpsLkStart:
                    commandEcho = "gps_lk_start";
                    break;
                case OperatorCommand.GpsLkStop:
                    commandEcho = "gps_lk_stop";
                    break;
                case OperatorCommand.VeLolStart:
                    commandEcho = "ve_lol_start";
                    break;
                case OperatorCommand.VeLolStop:
                    commandEcho = "ve_lol_stop";
                    break;
                case OperatorCommand.BattLowSend:
                    commandEcho = "batt_low_end";
                    break;
                case OperatorCommand.BattCritLowSend:
                    commandEcho = "batt_crit_low_end";
                    break;
                default:
                    commandEchoAck = "false";
                    break;
            }

            Dictionary<string, string> parsedValues = new Dictionary<string, string>();
            parsedValues.Add("message_id", messageId);
            // The command text is itself the key, so the result holds "message_id" plus one entry
            // such as "launch" → "true", or an empty key → "false" when the command is not
            // recognised.
            parsedValues.Add(commandEcho, commandEchoAck);

            return parsedValues;
        }

        protected IDictionary<string, string> ParseHealthStatus0206(byte[] payload, int offset)
        {
            string messageId = 206.ToString();

            string sysProcHealth = "0";
            string cameraHealth = "0";
            string gcsVersionHealth = "0";

            // Each 32-bit health word is decoded only if its bytes remain; with 6 bytes after the
            // offset, for example, only the first word is read and the other two stay "0".
            int payloadLen = (payload.Length - offset);
            if (payloadLen >= 4)
            {
                sysProcHealth = ExtractLittleEndianUint32(payload, offset).ToString();
            }
            if (payloadLen >= 8)
            {
                cameraHealth = ExtractLittleEndianUint32(payload, offset + 4).ToString();
            }
            if (payloadLen >= 12)
            {
                gcsVersionHealth = ExtractLittleEndianUint32(payload, offset + 8).ToString();
            }
            Dictionary<string, string> parsedValues = new Dictionary<string, string>();
            parsedValues.Add("message_id", messageId);
            parsedValues.Add("flight_processor_health", sysProcHealth);
            parsedValues.Add("camera_health", cameraHealth);
            parsedValues.Add("vehicle_exec_health", gcsVersionHealth);

            return parsedValues;
        }

        protected IDictionary<string, string> ParseGpsStatus0207(byte[] payload, int offset)
        {
            string messageId = 207.ToString();

            // A nonzero byte 0 marks the fix as invalid. The enum name of the fix-type byte 2 is
            // reported only when the fix is valid; otherwise the state is an empty string.
            bool gpsInvalid = payload[offset] != 0;
            string gpsStateString;
            int numSatellites = payload[offset + 1];
            var satsString = numSatellites.ToString();
            gpsStateString = ExtractGpsFixState(GetGpsFix(payload[offset + 2]));
            
            Dictionary<string, string> parsedValues = new Dictionary<string, string>();
            parsedValues.Add("message_id", messageId);
            parsedValues.Add("gps_invalid", gpsInvalid ? "true" : "false");
            parsedValues.Add("gps_fix_state", gpsInvalid ? "" : gpsStateString);

            return parsedValues;
        }

        protected IDictionary<string, string> ParseGpsData0501(byte[] payload, int offset)
        {
            string messageId = 501.ToString();

            // Only the satellite count byte at position 32 is decoded from this message, and the
            // result has no message_id entry.
            uint gpsSatellites = payload[offset + 32];
            string gpsSatellitesString = gpsSatellites.ToString();

            Dictionary<string, string> parsedValues = new Dictionary<string, string>();
            parsedValues.Add("gps_sv", gpsSatellitesString);

            return parsedValues;
        }

        protected IDictionary<string, string> ParseVersionNumbers0208(byte[] payload, int offset)
        {
            try
            {
                string messageId = 208.ToString();

                string SwInstVer = string.Empty;
                string VehExecVer = string.Empty;
                string CamMgrVer = string.Empty;
                string LxKerVer = string.Empty;
                string FpgaVer = string.Empty;
                string FlProcVer = string.Empty;
                string McSwVer = string.Empty;
                string McKerVer = string.Empty;

                // Eight 12-byte version slots fill 96 bytes. A ninth slot carrying the country
                // code is read only when the payload extends 12 bytes further.
                int maxNumByteToCopy = 96; // This is the maximum number of bytes that we can be Legally expecting
                string tempCountryCode = string.Empty;

                if (payload.Length >= (offset + maxNumByteToCopy + VERSION_NUMBER_LENGTH))
                {
                    maxNumByteToCopy = 108;
                }

                // Scratch buffer reused for every slot; each pass overwrites all 12 bytes before
                // they are decoded.
                byte[] npayload = new byte[VERSION_NUMBER_LENGTH];

                int i = 0;

                // The inner loop advances i by exactly 12 each pass, so after every slot i is 12,
                // 24 … 108, and the switch chooses the field by that end position.
                while (i < maxNumByteToCopy)
                {
                    for (int j = 0; (j < VERSION_NUMBER_LENGTH); j++)
                    {
                        npayload[j] = payload[offset + i++];
                    }

                    switch (i)
                    {
                        case 12:
                            {
                                // Slots are NUL-padded UTF-8; removing NULs and trimming
                                // whitespace leaves the bare version text, or nothing when the
                                // slot is only padding.
                                SwInstVer = System.Text.Encoding.UTF8.GetString(npayload, 0, VERSION_NUMBER_LENGTH).Replace("\0", "").Trim();
                                break;
                            }

                        case 24:
                            {
                                VehExecVer = System.Text.Encoding.UTF8.GetString(npayload, 0, VERSION_NUMBER_LENGTH).Replace("\0", "").Trim();
                                break;
                            }

                        case 36:
                            {
                                CamMgrVer = System.Text.Encoding.UTF8.GetString(npayload, 0, VERSION_NUMBER_LENGTH).Replace("\0", "").Trim();
                                break;
                            }

                        case 48:
                            {
                                LxKerVer = System.Text.Encoding.UTF8.GetString(npayload, 0, VERSION_NUMBER_LENGTH).Replace("\0", "").Trim();
                                break;
                            }

                        case 60:
                            {
                                FpgaVer = System.Text.Encoding.UTF8.GetString(npayload, 0, VERSION_NUMBER_LENGTH).Replace("\0", "").Trim();
                                break;
                            }

                        case 72:
                            {
                                FlProcVer = System.Text.Encoding.UTF8.GetString(npayload, 0, VERSION_NUMBER_LENGTH).Replace("\0", "").Trim();
                                break;
                            }

                        case 84:
                            {
                                McSwVer = System.Text.Encoding.UTF8.GetString(npayload, 0, VERSION_NUMBER_LENGTH).Replace("\0", "").Trim();
                                break;
                            }

                        case 96:
                            {
                                McKerVer = System.Text.Encoding.UTF8.GetString(npayload, 0, VERSION_NUMBER_LENGTH).Replace("\0", "").Trim();
                                break;
                            }

                        case 108:
                            {
                                tempCountryCode = System.Text.Encoding.UTF8.GetString(npayload, 0, VERSION_NUMBER_LENGTH).Replace("\0", "").Trim();
                                break;
                            }

                        default:
                            throw new Exception("Version numbers parser index is off");
                    }
                }

                // All nine keys are always present; with the 96-byte layout country_code stays
                // empty.
                Dictionary<string, string> parsedValues = new Dictionary<string, string>();
                parsedValues.Add("message_id", messageId);
                parsedValues.Add("software_installer_version", SwInstVer);
                parsedValues.Add("vehicle_executive_version", VehExecVer);
                parsedValues.Add("camera_manager_version", CamMgrVer);
                parsedValues.Add("linux_kernel_version", LxKerVer);
                parsedValues.Add("fpga_version", FpgaVer);
                parsedValues.Add("flight_processor_version", FlProcVer);
                parsedValues.Add("mc_software_version", McSwVer);
                parsedValues.Add("mc_kernel_version", McKerVer);
                parsedValues.Add("country_code", tempCountryCode);

                return parsedValues;
            }
            catch (Exception ex)
            {
                // A payload shorter than offset plus 96 makes the copy throw an index exception,
                // which is caught here; the method then returns null rather than a partial
                // dictionary.
                Logger.Instance.LogException(ex);
            }

            return null;
        }

        // Aircraft Status, 0x0209
        protected IDictionary<string, string> ParseAircraftStatus0209(byte[] payload, int offset)
        {
            try
            {
                string messageId = 209.ToString();

                string batteryVoltageV = string.Empty;
                string batteryCurrentA = string.Empty;
                string batteryCapacityPct = string.Empty;
                string windSpeed = string.Empty;
                string windDirection = string.Empty;
                string currentDTED = string.Empty;
                string status = string.Empty;
                string sdMounted = string.Empty;

                // These are integer divisions, so the fraction is dropped: a raw 610 / 50 gives
                // "12", not 12.2.
                batteryVoltageV = ((ExtractLittleEndianUint16(payload, offset) / 50)).ToString();
                batteryCurrentA = ((ExtractLittleEndianUint16(payload, offset + 2) / 50)).ToString();
                batteryCapacityPct = (payload[offset + 4]).ToString();
                // Wind values are signed 16-bit words at offsets 5 and 7 divided as integers; a
                // raw 12500 gives "12", and the direction can only come out as a whole number from
                // −3 to 3.
                windSpeed = ((ExtractLittleEndianInt16(payload, offset + 5) / 1000)).ToString();
                windDirection = ((ExtractLittleEndianInt16(payload, offset + 7) / 10000)).ToString();
                currentDTED = (ExtractLittleEndianInt16(payload, offset + 9)).ToString();
                // The status word at bytes 11–12 is optional, and without it both status and
                // sd_mounted stay empty; when present, bit 0 of the word sets sd_mounted to "1" or
                // "0".
                if (payload.Length >= offset + 11 + 2)
                {
                    status = (ExtractLittleEndianUint16(payload, offset + 11)).ToString();
                    sdMounted = ((ExtractLittleEndianUint16(payload, offset + 11) & 0x01) != 0) ? "1" : "0";
                }

                Dictionary<string, string> parsedValues = new Dictionary<string, string>();
                parsedValues.Add("message_id", messageId);
                parsedValues.Add("sd_remaining_storage", batteryVoltageV);
                parsedValues.Add("sd_total_storage", batteryCurrentA);
                parsedValues.Add("battery_capacity_pct", batteryCapacityPct);
                parsedValues.Add("wind_speed", windSpeed);
                parsedValues.Add("wind_direction", windDirection);
                parsedValues.Add("current_dted", currentDTED);
                parsedValues.Add("status", status);
                parsedValues.Add("sd_mounted", sdMounted);

                return parsedValues;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex);
            }

            return null;
        }

        // 0x0306: Engineering GUI aircraft state (including wind speed and direction)
        protected IDictionary<string, string> ParseEngGUIAircraftState0306(byte[] payload, int offset)
        {
            try
            {
                string messageId = 306.ToString();

                // Only the wind words at bytes 60–63 of this message are decoded, and both
                // divisions truncate toward zero, as in the aircraft status parser.
                string windSpeedUint   = (ExtractLittleEndianInt16(payload, offset + 60) / 1000).ToString();
                string windDirectionUint = (ExtractLittleEndianInt16(payload, offset + 62) / 10000).ToString();
                Dictionary<string, string> parsedValues = new Dictionary<string, string>();
                parsedValues.Add("message_id", messageId);
                parsedValues.Add("eng_gui_wind_speed", windSpeedUint);
                parsedValues.Add("eng_gui_wind_direction", windDirectionUint);

                return parsedValues;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex);
            }

            return null;
        }

        // Battery Status, 0x030B
        protected IDictionary<string, string> ParseBatteryStatus030B(byte[] payload, int offset)
        {
            try
            {
                string messageId = 779.ToString();

                string battCapPercent = string.Empty;

                // Only byte 9, the capacity percentage, is read from this message and reported in
                // decimal.
                battCapPercent = (payload[offset + 9]).ToString();

                Dictionary<string, string> parsedValues = new Dictionary<string, string>();
                parsedValues.Add("message_id", messageId);
                parsedValues.Add("batt_capacity_percent", battCapPercent);
                
                return parsedValues;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage("Error parsing battery status.");
                Logger.Instance.LogException(ex);
            }

            return null;
        }

        protected IDictionary<string, string> ParseVehicleHeartbeat0201(byte[] payload, int offset)
        {
            try
            {
                int len = payload.Length;

                string messageId = 201.ToString();
                // The address is formatted as hex with at least four digits, and the loop below
                // left-pads it to eight; for example, 0x1A becomes "001A" and then "0000001A".
                string vehicleBoundGcsAddress32 = ExtractLittleEndianUint32(payload, offset).ToString(X4);

                // This fixes the issue of a single digit hex value being transmitted
                int key_pad_length = 8 - vehicleBoundGcsAddress32.Length;
                int numPad = 0;
                while (numPad < key_pad_length)
                {
                    vehicleBoundGcsAddress32 = "0" + vehicleBoundGcsAddress32;
                    numPad++;
                }

                byte[] nameArray = new byte[VEHICLE_NAME_LENGTH];
                int i;

                for (i = 0; i < VEHICLE_NAME_LENGTH; i++)
                {
                    nameArray[i] = payload[offset + i + 4];
                }

                // The name is decoded as UTF-8, with trailing NULs, CR and LF removed and
                // whitespace trimmed. If that leaves it empty, the SSID built below replaces it.
                string vehicleName = System.Text.Encoding.UTF8.GetString(nameArray, 0, VEHICLE_NAME_LENGTH).TrimEnd('\0').Replace("\n", "").Replace("\r", "").Trim();

                // byte 0 - 3: vehicle_bound_gcs_address32
                // byte 4 - 23: vehicle_name
                // byte 24: vehicle_state
                var vehicleState = GetVehicleState(payload[offset + 24]).ToString();
                // Three unsigned 16-bit words at bytes 25, 27 and 29 follow the state byte, then a
                // signed waypoint index at 31 that may be negative. Reading these requires at
                // least 33 bytes after the offset.
                var currentPictureIndex = ExtractLittleEndianUint16(payload, offset + 25).ToString();
                var estimatedFlightTime = ExtractLittleEndianUint16(payload, offset + 27).ToString();
                var estimatedRemFlightTime = ExtractLittleEndianUint16(payload, offset + 29).ToString();
                var waypointIndex = ExtractLittleEndianInt16(payload, offset + 31).ToString();
                var wlanSSID = new StringBuilder(VERSION_NUMBER_LENGTH);
                // The SSID is "Quantix_" followed by twelve uppercase hex digits, two for each
                // byte at positions 33 to 38.
                wlanSSID.Append("Quantix_");

                // The six SSID bytes are optional and need 39 bytes after the offset; without them
                // the fixed default suffix is appended.
                if (payload.Length >= (offset + 33 + 6))
                {
                    var temp = new byte[6];
                    Array.Copy(payload, offset + 33, temp, 0, 6);
                    for (var idx = 0; idx < 6; idx++)
                    {
                        wlanSSID.AppendFormat("{0:X2}", temp[idx]);
                    }
                }
                else
                {
                    // Fall back to a default SSID suffix when the payload carries none
                    wlanSSID.Append("554433221100");
                }

                if (String.IsNullOrEmpty(vehicleName))
                {
                    vehicleName = wlanSSID.ToString();
                }

                // Defaults used when the payload ends before these optional fields: fault word
                // "00000001" and RSSI "-120".
                string vehicleFaultStatus = "00000001";
                string vehicleRssi = "-120";
                // 43 bytes cover the fault word, which ends at byte 43 exclusive.
                if (len - offset >= 43)
                {
                    // The fault status is the four bytes at 39–42, formatted as eight uppercase
                    // hex digits.
                    vehicleFaultStatus = (ExtractLittleEndianUint32(payload, offset + 39)).ToString("X8");
                }
                if (len - offset >= 44)
                {
                    // The RSSI byte is reported negated as text, so 75 gives "-75".
                    vehicleRssi = "-" + payload[offset + 43];
                }

                // All eleven keys are always present, holding defaults where the optional bytes
                // were absent.
                Dictionary<string, string> parsedValues = new Dictionary<string, string>();
                parsedValues.Add("message_id", messageId);
                parsedValues.Add("vehicle_bound_gcs_address32", vehicleBoundGcsAddress32);
                parsedValues.Add("vehicle_name", vehicleName);
                parsedValues.Add("vehicle_state", vehicleState);
                parsedValues.Add("current_picture_index", currentPictureIndex);
                parsedValues.Add("estimated_remaining_flight_time", estimatedFlightTime);
                parsedValues.Add("estimated_available_flight_time", estimatedRemFlightTime);
                parsedValues.Add("waypoint_index", waypointIndex);
                parsedValues.Add("wifi_ssid", wlanSSID.ToString());
                parsedValues.Add("vehicle_rssi", vehicleRssi);
                parsedValues.Add("fault_status", vehicleFaultStatus);

                return parsedValues;
            }
            catch (Exception ex)
            {
                // A payload too short for the fixed fields throws on the first read past its end;
                // that exception is logged here and the method returns null.
                Logger.Instance.LogException(ex);
            }

            return null;
        }

        /// <summary>
        /// Reads twelve 32-bit floats (48 bytes): nine matrix entries in row order, stored as
        /// magcal_row_column, then three vector entries. All twelve are also written to the log.
        /// </summary>
        protected IDictionary<string, string> ParseMagCalMatrix0316(byte[] payload, int offset)
        {
            string messageId = 316.ToString();

            string a1Float = ExtractFloat(payload, offset).ToString(N8);
            string a2Float = ExtractFloat(payload, offset + 4).ToString(N8);
            string a3Float = ExtractFloat(payload, offset + 8).ToString(N8);
            string a4Float = ExtractFloat(payload, offset + 12).ToString(N8);
            string a5Float = ExtractFloat(payload, offset + 16).ToString(N8);
            string a6Float = ExtractFloat(payload, offset + 20).ToString(N8);
            string a7Float = ExtractFloat(payload, offset + 24).ToString(N8);
            string a8Float = ExtractFloat(payload, offset + 28).ToString(N8);
            string a9Float = ExtractFloat(payload, offset + 32).ToString(N8);
            string b1Float = ExtractFloat(payload, offset + 36).ToString(N8);
            string b2Float = ExtractFloat(payload, offset + 40).ToString(N8);
            string b3Float = ExtractFloat(payload, offset + 44).ToString(N8);

            Logger.Instance.LogMessage("Mag cal matrix received with values:\n" +
                "A1: " + a1Float + "\n" +
                "A2: " + a2Float + "\n" +
                "A3: " + a3Float + "\n" +
                "A4: " + a4Float + "\n" +
                "A5: " + a5Float + "\n" +
                "A6: " + a6Float + "\n" +
                "A7: " + a7Float + "\n" +
                "A8: " + a8Float + "\n" +
                "A9: " + a9Float + "\n" +
                "B1: " + b1Float + "\n" +
                "B2: " + b2Float + "\n" +
                "B3: " + b3Float
            );

            Dictionary<string, string> parsedValues = new Dictionary<string, string>();
            parsedValues.Add("message_id", messageId);
            parsedValues.Add("magcal_0_0", a1Float);
            parsedValues.Add("magcal_0_1", a2Float);
            parsedValues.Add("magcal_0_2", a3Float);
            parsedValues.Add("magcal_1_0", a4Float);
            parsedValues.Add("magcal_1_1", a5Float);
            parsedValues.Add("magcal_1_2", a6Float);
            parsedValues.Add("magcal_2_0", a7Float);
            parsedValues.Add("magcal_2_1", a8Float);
            parsedValues.Add("magcal_2_2", a9Float);
            parsedValues.Add("magcal_vector_0", b1Float);
            parsedValues.Add("magcal_vector_1", b2Float);
            parsedValues.Add("magcal_vector_2", b3Float);

            return parsedValues;
        }

        /// <summary>
        /// Casting a byte to an enum does not throw in C#, so the result is the raw value even when
        /// no member is named for it.
        /// </summary>
        protected OperatorCommand GetOperatorCommand(byte value)
        {
            OperatorCommand gpsFix = OperatorCommand.Unknown;

            try
            {
                gpsFix = (OperatorCommand)value;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex);
            }

            return gpsFix;
        }

        /// <summary>
        /// Same cast as above: calling ToString on the result gives the member name, or the number
        /// as decimal text for an unnamed value.
        /// </summary>
        protected VehicleState GetVehicleState(byte value)
        {
            VehicleState vehicleState = VehicleState.UNKNOWN;
            
            try
            {
                vehicleState = (VehicleState)value;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex);
            }

            return vehicleState;
        }

        // Private methods

        private string ExtractOperatorInterfaceCommand(OperatorCommand operatorCommand)
        {
            string opCommand = "Invalid Command!";

            try
            {
                // Yields the enum member name, or the numeric value as text when no member
                // matches.
                opCommand = operatorCommand.ToString();
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex);
            }

            return opCommand;
        }

        /// <summary>
        /// Uses the same unchecked byte-to-enum cast as GetOperatorCommand.
        /// </summary>
        private GpsFix GetGpsFix(byte value)
        {
            GpsFix gpsFix = GpsFix.Unknown;

            try
            {
                gpsFix = (GpsFix)value;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex);
            }

            return gpsFix;
        }

        /// <summary>
        /// The returned name becomes gps_fix_state in the GPS status result.
        /// </summary>
        private string ExtractGpsFixState(GpsFix gpsFix)
        {
            string gpsState = "Invalid Command!";

            try
            {
                gpsState = gpsFix.ToString();

            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex);
            }

            return gpsState;
        }

        /// <summary>
        /// Assembles four bytes least significant first, so bytes 78 56 34 12 give 0x12345678;
        /// offset + 3 must lie inside the array.
        /// </summary>
        protected UInt32 ExtractLittleEndianUint32(Byte[] payload, Int32 offset)
        {
            byte b0 = (payload[offset + 0]);
            byte b1 = (payload[offset + 1]);
            byte b2 = (payload[offset + 2]);
            byte b3 = (payload[offset + 3]);

            return (UInt32)b3 << 24
                 | (UInt32)b2 << 16
                 | (UInt32)b1 << 8
                 | (UInt32)b0;
        }

        /// <summary>
        /// Same assembly, but the high bit of the top byte becomes the sign: bytes 00 00 00 80 give
        /// −2147483648 and FF FF FF FF give −1.
        /// </summary>
        protected Int32 ExtractLittleEndianInt32(Byte[] payload, Int32 offset)
        {
            byte b0 = (payload[offset + 0]);
            byte b1 = (payload[offset + 1]);
            byte b2 = (payload[offset + 2]);
            byte b3 = (payload[offset + 3]);
            
            return b3 << 24
                 | b2 << 16
                 | b1 << 8
                 | b0;
        }

        /// <summary>
        /// Low byte first: bytes 34 12 give 0x1234, which is 4660.
        /// </summary>
        protected UInt16 ExtractLittleEndianUint16(Byte[] payload, Int32 offset)
        {
            byte b0 = (payload[offset + 0]);
            byte b1 = (payload[offset + 1]);
            return (UInt16)(b1 << 8 | b0);
        }

        /// <summary>
        /// Casting to short turns the high bit into a sign, so bytes FF FF give −1 and 00 80 give
        /// −32768.
        /// </summary>
        protected Int16 ExtractLittleEndianInt16(Byte[] payload, Int32 offset)
        {
            byte b0 = (payload[offset + 0]);
            byte b1 = (payload[offset + 1]);
            return (short)(b1 << 8 | b0);
        }

        /// <summary>
        /// BitConverter reads in the host's native byte order, unlike the explicit little-endian
        /// helpers above; the two agree only on little-endian hosts.
        /// </summary>
        protected float ExtractFloat(Byte[] payload, Int32 offset)
        {
            return BitConverter.ToSingle(payload, offset);
        }
    }
}
