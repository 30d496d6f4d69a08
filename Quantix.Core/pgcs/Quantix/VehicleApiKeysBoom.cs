/*
 * String constants used as keys and values in the same snake_case form as the keys the packet
 * parser writes into its string dictionaries. The class has no state or logic. Each member is a
 * public const, so C# copies its value into every assembly that reads it when that assembly is
 * built, and a changed string reaches those assemblies only after they are rebuilt. Members
 * prefixed KEY_ name entries, VALUE_ members name values, and CMD_BIND_GCS_TO_VEHICLE carries its
 * own prefix.
 */
namespace com.ixberel.pgcs.Quantix
{
    using com.ixberel.portable.gcs;

    /// <summary>
    /// None of these strings repeats a key that FinishParsing adds ("is_broadcast", "vehicle_type",
    /// "message_version" or the radio id keys). Such a repeat would clash if a parse method also
    /// added it, because IDictionary.Add throws ArgumentException when the key is already present.
    /// </summary>
    public class VehicleApiKeysBoom : VehicleAPIKeysBase
    {
        /// <summary>
        /// This key is separate from the remote_device_address64 and remote_device_address16
        /// entries that FinishParsing writes, so the three never overwrite each other.
        /// </summary>
        public const string KEY_VEHICLE_BOUND_GCS_ADDRESS32 = "vehicle_bound_gcs_address32";

        /// <summary>
        /// BoundState in this namespace lists four bind states, numbered 0 to 3.
        /// </summary>
        public const string KEY_VEHICLE_BOUND_STATE = "vehicle_bound_state";

        public const string VALUE_SELECT_VEHICLE = "select_vehicle";

        public const string KEY_VEHICLES = "vehicles";

        /// <summary>
        /// The string is "vehicles_eng", not the constant's name spelled out, so search by that
        /// text when tracing where it is read.
        /// </summary>
        public const string KEY_VEHICLES_ENG_GUI = "vehicles_eng";

        public const string KEY_VEHICLE_NAME = "vehicle_name";

        public const string KEY_OPTIONAL_ALTITUDE = "optional_altitude";

        public const string SOURCE_DEVICE = "source_device";

        public const string KEY_MESSAGE_ID = "message_id";

        public const string KEY_PIXEL_COLOR = "pixel_color";

        public const string KEY_LAUNCH_READY = "launch_ready";

        public const string KEY_LAUNCH_READY_FAIL_CODES = "launch_ready_fail_codes";

        public const string KEY_COMMAND_ECHO = "command_echo";

        public const string KEY_COMMAND_USED = "command_used";

        public const string FLIGHT_PROCESSOR_HEALTH = "flight_processor_health";

        public const string CAMERA_HEALTH = "camera_health";

        public const string VEHICLE_EXEC_HEALTH = "vehicle_exec_health";

        public const string AUTOPILOT_HEALTH = "autopilot_health";

        public const string MOTOR_CONTROLLER_1_HEALTH = "motor_controller_1_health";

        public const string MOTOR_CONTROLLER_2_HEALTH = "motor_controller_2_health";

        public const string MOTOR_CONTROLLER_3_HEALTH = "motor_controller_3_health";

        public const string MOTOR_CONTROLLER_4_HEALTH = "motor_controller_4_health";

        /// <summary>
        /// The string reads "server_controller_health", and any code reading or writing this entry
        /// must use that exact text.
        /// </summary>
        public const string SERVO_CONTROLLER_HEALTH = "server_controller_health";

        public const string PAYLOAD_HEALTH = "payload_health";

        public const string GPS_INVALID = "gps_invalid";

        public const string GPS_SV = "gps_sv";

        public const string GPS_FIX_STATE = "gps_fix_state";

        /// <summary>
        /// The command keys from here to KEY_LOW_POWER match OperatorCommand members by name, for
        /// example KEY_LAUNCH with Launch = 0x11 and KEY_ESTOP with EStop = 0x88. Nothing in this
        /// class ties a key to its byte, so the pairing rests only on matching names.
        /// </summary>
        public const string KEY_LOAD_MISSION = "load_mission";

        public const string KEY_PREFLIGHT = "preflight";

        public const string KEY_PREFLIGHT_PITOT = "preflight_pitot";

        public const string KEY_PREFLIGHT_SERVOS = "preflight_servos";

        public const string KEY_PREFLIGHT_HDG_NORTH = "preflight_hdg_north";

        public const string KEY_PREFLIGHT_HDG_EAST = "preflight_hdg_east";

        public const string KEY_PREFLIGHT_HDG_SOUTH = "preflight_hdg_south";

        public const string KEY_PREFLIGHT_HDG_WEST = "preflight_hdg_west";

        public const string KEY_LAUNCH = "launch";

        public const string KEY_LAND_NOW = "land_now";

        public const string KEY_RETURN_TO_HOME = "return_to_home";

        public const string KEY_ESTOP = "estop";

        public const string KEY_MAG_CAL_START = "start_mag_cal";

        public const string KEY_MAG_CAL_STOP = "stop_mag_cal";

        public const string KEY_MAG_CAL_GET = "get_mag_cal";

        public const string KEY_MAG_CAL_SAVE = "save_mag_cal";

        public const string KEY_IAS_CAL_START = "start_ias_cal";

        public const string KEY_IAS_CAL_SAVE = "save_ias_cal";

        public const string KEY_SERVO_CAL = "servo_cal";

        public const string KEY_SERVO_CMD = "servo_cmd";

        public const string KEY_MOTOR_CMD = "motor_cmd";

        public const string KEY_GPS_ANT_SWITCH = "gps_ant_switch";

        public const string KEY_GPS_LOCKOUT_START = "gps_lk_start";

        public const string KEY_GPS_LOCKOUT_STOP = "gps_lk_stop";

        public const string KEY_VE_LOL_START = "ve_lol_start";

        public const string KEY_VE_LOL_STOP = "ve_lol_stop";

        /// <summary>
        /// The strings are "batt_low_end" here and "batt_crit_low_end" below, and lookups must use
        /// exactly these strings.
        /// </summary>
        public const string KEY_BATT_LOW_SEND = "batt_low_end";

        public const string KEY_BATT_CRIT_LOW_SEND = "batt_crit_low_end";

        public const string KEY_SHUTDOWN = "shutdown";

        public const string KEY_LOW_POWER = "low_power";

        public const string KEY_IMAGING_ENABLED = "imaging_enabled";

        public const string KEY_VEHICLE_STATE = "vehicle_state";

        public const string KEY_MAGCAL_RESULT = "magcal_result";

        // Begin Boom specific
        public const string VALUE_ON_THE_GROUND = "on_the_ground";

        /// <summary>
        /// Together with VALUE_ON_THE_GROUND, these four strings match by name the first four
        /// VehicleState members (17, 34, 51, 68). States such as ESTOP or UNBOUND_AIRBORNE have no
        /// string here.
        /// </summary>
        public const string VALUE_TAKEOFF = "takeoff";

        public const string VALUE_FLYING = "flying";

        public const string VALUE_LANDING = "landing";

        public const string KEY_CURRENT_PICTURE_INDEX = "current_picture_index";

        public const string KEY_ESTIMATED_FLIGHT_TIME_REMAINING = "estimated_remaining_flight_time";

        public const string KEY_ESTIMATED_FLIGHT_TIME_AVAILABLE = "estimated_available_flight_time";

        public const string KEY_WAYPOINT_INDEX = "waypoint_index";

        public const string KEY_WIFI_SSID = "wifi_ssid";

        public const string KEY_BYTES_RECEIVED_PER_SECOND = "bytes_received_per_second";

        public const string KEY_ENG_MESSAGES_RECEIVED = "eng_messages_received";

        public const string KEY_ENG_MESSAGES_RECEIVED_PER_SECOND = "eng_messages_received_per_second";

        public const string KEY_MESSAGES_RECEIVED_PER_SECOND = "messages_received_per_second";

        /// <summary>
        /// "batt_capacity_percent" and KEY_BATTERY_CAPACITY_PCT's "battery_capacity_pct" are
        /// different strings, so an entry stored under one is not found under the other.
        /// </summary>
        public const string KEY_BATT_CAPACITY_PERCENT = "batt_capacity_percent";

        public const string KEY_VERSION_NUMBERS = "version_numbers";

        public const string KEY_AIRCRAFT_STATUS = "aircraft_status";

        public const string KEY_HEALTH_STATUS = "health_status";

        public const string KEY_SET_XBEE_ID = "set_xbee_id";

        public const string KEY_SOFTWARE_INSTALLER_VERSION = "software_installer_version";

        public const string KEY_VEHICLE_EXEC_VERSION = "vehicle_executive_version";

        public const string KEY_CAMERA_MANAGER_VERSION = "camera_manager_version";

        public const string KEY_LINUX_KERNEL_VERSION = "linux_kernel_version";

        public const string KEY_FPGA_VERSION = "fpga_version";

        public const string KEY_FLIGHT_PROCESSOR_VERSION = "flight_processor_version";

        public const string KEY_MC_SOFTWARE_VERSION = "mc_software_version";

        public const string KEY_MC_KERNEL_VERSION = "mc_kernel_version";

        public const string KEY_COUNTRY_CODE = "country_code";

        public const string KEY_SD_REMAINING_STORAGE = "sd_remaining_storage";

        public const string KEY_SD_TOTAL_STORAGE = "sd_total_storage";

        public const string KEY_BATTERY_CAPACITY_PCT = "battery_capacity_pct";

        public const string KEY_WIND_SPEED = "wind_speed";

        public const string KEY_WIND_DIRECTION = "wind_direction";

        /// <summary>
        /// The engineering-GUI wind keys have strings of their own, so they can sit in one
        /// dictionary beside KEY_WIND_SPEED and KEY_WIND_DIRECTION without clashing.
        /// </summary>
        public const string KEY_ENG_GUI_WIND_SPEED = "eng_gui_wind_speed";

        public const string KEY_ENG_GUI_WIND_DIRECTION = "eng_gui_wind_direction";

        public const string KEY_CURRENT_DTED = "current_dted";

        /// <summary>
        /// Despite the constant's name, the entry is stored under the plain string "status".
        /// </summary>
        public const string KEY_STATUS_BITS = "status";

        public const string KEY_SD_MOUNTED = "sd_mounted";

        public const string KEY_SET_COUNTRY_CODE = "set_country_code";

        public const string KEY_FAULT_STATUS = "fault_status";

        /// <summary>
        /// Five generic argument slots, arg0 through arg4.
        /// </summary>
        public const string KEY_ARG0 = "arg0";

        public const string KEY_ARG1 = "arg1";

        public const string KEY_ARG2 = "arg2";

        public const string KEY_ARG3 = "arg3";

        public const string KEY_ARG4 = "arg4";

        /// <summary>
        /// Nine keys name a 3-by-3 grid as magcal_i_j, with i and j each from 0 to 2, and
        /// KEY_MAGCAL_VECTOR_0 to _2 name three more values. Packets decoded as MagCalMatrix go to
        /// the listener's OnVehicleReceivedMagCalMatrix rather than to the general model update.
        /// </summary>
        public const string KEY_MAGCAL_0_0 = "magcal_0_0";

        public const string KEY_MAGCAL_0_1 = "magcal_0_1";

        public const string KEY_MAGCAL_0_2 = "magcal_0_2";

        public const string KEY_MAGCAL_1_0 = "magcal_1_0";

        public const string KEY_MAGCAL_1_1 = "magcal_1_1";

        public const string KEY_MAGCAL_1_2 = "magcal_1_2";

        public const string KEY_MAGCAL_2_0 = "magcal_2_0";

        public const string KEY_MAGCAL_2_1 = "magcal_2_1";

        public const string KEY_MAGCAL_2_2 = "magcal_2_2";

        public const string KEY_MAGCAL_VECTOR_0 = "magcal_vector_0";

        public const string KEY_MAGCAL_VECTOR_1 = "magcal_vector_1";

        public const string KEY_MAGCAL_VECTOR_2 = "magcal_vector_2";

        public const string CMD_BIND_GCS_TO_VEHICLE = "cmd_bind_gcs_to_vehicle";

        public const string KEY_RADIO_RAW_RECEIVED_BYTES_PER_SECOND = "radio_raw_received_bytes_per_sec";

        /// <summary>
        /// Radio and vehicle RSSI use two distinct keys, so both can be held in one dictionary at
        /// the same time.
        /// </summary>
        public const string KEY_RADIO_RSSI = "radio_rssi";

        public const string KEY_VEHICLE_RSSI = "vehicle_rssi";
    }
}
