/*
 * Names, as string constants, the keys and values used for UI commands: a command key with a click
 * value, a button key with one id per button, and a few other named strings. Code that refers to
 * these constants shares one spelling for each.
 */
using com.ixberel.portable.application.framework;

namespace com.ixberel.pgcs.Quantix
{
	public class BoomUiKeysAndValues
	{
		/// <summary>
		/// The only value given here for this key is VALUE_BUTTON_CLICK, just below.
		/// </summary>
		public const string KEY_CMD = "cmd";
		public const string VALUE_BUTTON_CLICK = "click";

		/// <summary>
		/// The values for this key are the VALUE_BUTTONID_ constants that follow. Each string
		/// differs from the others, so one value picks one button.
		/// </summary>
		public const string KEY_BUTTON = "button";
		public const string VALUE_BUTTONID_LAUNCH = "launch";
		public const string VALUE_BUTTONID_RETURN_TO_HOME = "return_to_home";
		public const string VALUE_BUTTONID_LAND_NOW = "land_now";
		public const string VALUE_BUTTONID_SHUTDOWN = "shutdown";
		public const string VALUE_BUTTONID_PREFLIGHT = "preflight";
		public const string VALUE_BUTTONID_PREFLIGHT_PITOT = "preflight_pitot";
		public const string VALUE_BUTTONID_PREFLIGHT_SERVOS = "preflight_servos";
		public const string VALUE_BUTTONID_PREFLIGHT_HDG_NORTH = "preflight_hdg_north";
		public const string VALUE_BUTTONID_PREFLIGHT_HDG_EAST = "preflight_hdg_east";
		public const string VALUE_BUTTONID_PREFLIGHT_HDG_SOUTH = "preflight_hdg_south";
		public const string VALUE_BUTTONID_PREFLIGHT_HDG_WEST = "preflight_hdg_west";
		public const string VALUE_BUTTONID_LOAD_MISSION = "load_mission";
		public const string VALUE_BUTTONID_LOW_POWER = "low_power";
		public const string VALUE_BUTTONID_SERVO_CMD = "servo_cmd";
		public const string VALUE_BUTTONID_MOTOR_CMD = "motor_cmd";
		public const string VALUE_BUTTONID_GPS_ANT_SWITCH = "gps_ant_switch";
		public const string VALUE_BUTTONID_ESTOP = "estop";
		public const string VALUE_BUTTONID_BIND_TO_VEHICLE = "bind_to_vehicle";
		/// <summary>
		/// The magnetometer calibration values put the verb first ("start_mag_cal"), while the
		/// constant names put it last, so the name order does not show the string.
		/// </summary>
		public const string VALUE_BUTTONID_MAG_CAL_START = "start_mag_cal";
		public const string VALUE_BUTTONID_MAG_CAL_STOP = "stop_mag_cal";
		public const string VALUE_BUTTONID_MAG_CAL_GET = "get_mag_cal";
		public const string VALUE_BUTTONID_MAG_CAL_SAVE = "save_mag_cal";
		public const string VALUE_BUTTONID_IAS_CAL_START = "start_ias_cal";
		public const string VALUE_BUTTONID_IAS_CAL_SAVE = "save_ias_cal";
		public const string VALUE_BUTTONID_SERVO_CAL = "servo_cal";
		public const string VALUE_BUTTONID_GPS_LOCKOUT_START = "gps_lk_start";
		public const string VALUE_BUTTONID_GPS_LOCKOUT_STOP = "gps_lk_stop";
		public const string VALUE_BUTTONID_VE_LOL_START = "ve_lol_start";
		public const string VALUE_BUTTONID_VE_LOL_STOP = "ve_lol_stop";
		public const string VALUE_BUTTONID_BATT_LOW_SEND = "batt_low_send";
		public const string VALUE_BUTTONID_BATT_CRIT_LOW_SEND = "batt_crit_low_send";
		public const string VALUE_BUTTONID_VERSION_NUMBERS = "version_numbers";
		public const string VALUE_BUTTONID_AIRCRAFT_STATUS = "aircraft_status";
		/// <summary>
		/// A constant's value can be changed without changing its name, but then every place that
		/// uses the constant gets the new string.
		/// </summary>
		public const string VALUE_BUTTONID_SET_XBEE_ID = "set_xbee_id";
		public const string VALUE_BUTTONID_SET_COUNTRY_CODE = "set_country_code";

		/// <summary>
		/// These four are not button ids. Two use hyphens and two use underscores, so copy each
		/// spelling exactly.
		/// </summary>
		public const string SELECTED_VEHICLE_STATUS = "vehicle-status";
		public const string VEHICLE_LIST = "vehicle-list";
		public const string DATA_MODEL = "data_model";
		public const string APP_SETTINGS = "app_settings";
	}
}
