/*
 * Enumerations for bind state, fault bits, GPS fix quality, message ids, operator commands, source
 * devices and flight states. The packet parser turns bytes 5 and 6 of a payload into a MessageName
 * and switches on it. The other enums give names to numeric codes.
 */
namespace com.ixberel.pgcs.Quantix
{
    using System;

    public enum BoundState 
    {
        UNBOUND = 0,
        BOUND_TO_DIFFERENT_GCS = 1,
        BOUND_TO_THIS_GCS = 2,
        // Listed for a vehicle that has not reported its binding yet.
        TO_BE_SNAGGED = 3
    }

    /// <summary>
    /// Each member is its own bit, so flags combine; for example, 0x0804 is LOW_BATTERY together
    /// with GPS_FIX_LOST. NO_FAULT is bit 0x1 rather than zero, so a value of 0 has no named
    /// member.
    /// </summary>
    [Flags]
    public enum FaultStatus
    {
       NO_FAULT = 0x00000001,
       NEXT_SEGMENT_TIMED_OUT = 0x00000002,
       LOW_BATTERY = 0x00000004,
       CMD_LAND_SITE = 0x00000008,
       CMD_LAND_NOW = 0x00000010,
       CMD_RC_LAND_NOW = 0x00000020,
       ABORT_TAKEOFF_LAND_NOW = 0x00000040,
       ABORT_FFTRANSITION_LAND_NOW = 0x00000080,
       RC_LOSS_OF_LINK = 0x00000100,
       VE_LOSS_OF_LINK = 0x00000200,
       GPS_TIMEOUT = 0x00000400,
       GPS_FIX_LOST = 0x00000800,
       GUIDANCE_FAILURE = 0x00001000,
       HIGH_WIND = 0x00002000,
       CMD_ESTOP = 0x00004000,
       ABORT_TAKEOFF_ESTOP = 0x00008000,
       CONTROL_LOST = 0x00010000
    }

    public enum GpsFix
    {
        None = 0,
        TwoD = 1,
        ThreeD = 2,
        ThreeDAtLeast4Sats = 3,
        Unknown = 255
    }

    /// <summary>
    /// DecodeMessageName computes (payload[6] &lt;&lt; 8) + payload[5] and parses the decimal text
    /// of the result, so bytes 0x02 and 0x01 give 513, VehicleHeartbeat. Enum.TryParse also accepts
    /// numbers with no member, so 768 gives an undefined MessageName, which falls to the default
    /// branch of ParsePacket's switch.
    /// </summary>
    public enum MessageName
    {
        Unknown = 0,
        VehicleHeartbeat = 513, // x0201
        VehicleLocation = 514, // x0202
        PictureInformation = 515, // x0203
        LaunchReadiness = 516, // x0204
        OperatorInterfaceCommandEcho = 517, // x0205
        HealthStatus = 518, // x0206
        GpsStatus = 519, // x0207
        VersionNumbers = 520, // x0208
        AircraftStatus = 521, // x0209
        EngGUIAircraftState = 774, // x0306
        /// <summary>
        /// ParsePacket has no case for EngineeringGui1, so such a packet leaves the dictionary null
        /// and FinishParsing returns false.
        /// </summary>
        EngineeringGui1 = 592, // x0250
        BatteryHealth = 779, // x030B
        MagCalMatrix = 790, // x0316
        GpsData = 1281, // x0501
    }

    public enum OperatorCommand
    {
       Unknown = 0,

       // Flight & maneuver commands
       Launch = 0x11,
       LandNow = 0x44,
       ReturnToHome = 0x22,
       LoadMission = 0x66,

       // Ground test commands
       Preflight = 0x50,
       PreflightPitot = 0x51,
       PreflightServos = 0x52,
       PreflightHeadingNorth = 0x53,
       PreflightHeadingEast = 0x54,
       PreflightHeadingSouth = 0x55,
       PreflightHeadingWest = 0x56,

       ServoCmd = 0x70,
       MotorCmd = 0x71,

       GpsAntSwitch = 0x72,
       MagCalStart = 0x80,
       MagCalStop = 0x81,
       MagCalSave = 0x82,
       IasCalStart = 0x83,
       IasCalSave = 0x84,
       ServoCal = 0x85,
       MagCalGet = 0x86,

       EStop = 0x88,

       GpsLkStart = 0x90,
       GpsLkStop = 0x91,
       VeLolStart = 0x92,
       VeLolStop = 0x93,

       BattLowSend = 0x94,
       BattCritLowSend = 0x95,

       // Power & status commands
       Shutdown = 0xFF,
       LowPower = 0x77,
       VersionNumbers = 0xA0,
       SetXbeeId = 0xA1,
       SetCountryCode = 0xA2,
       
       VehicleStatus = 0xA3
    }

    /// <summary>
    /// PreFlight here is 0x55, while OperatorCommand uses 0x55 for PreflightHeadingSouth and 0x50
    /// for Preflight, so casting between the two enums by number does not map one onto the other.
    /// </summary>
    public enum OperatorInterfaceCommand
    {
       Launch = 0x11,
       ReturnToHome = 0x22,
       LandNow = 0x44,
       LoadMission = 0x66,
       PreFlight = 0x55,

       // Misc commands
       Shutdown = 0xFF,
       LowPower = 0x77
    }

    public enum SourceDevice : ushort
    {
        Aircraft = 16,
        Gcs = 17
    }

    /// <summary>
    /// Most values repeat one hex digit in both nibbles, such as ON_THE_GROUND 17 = 0x11 and ESTOP
    /// 119 = 0x77. RETURNING_HOME (0x60), RETURNING_HOME_LAND (0x61) and UNKNOWN (0xAB) break that
    /// pattern, and all values fit in one byte.
    /// </summary>
    public enum VehicleState
    {
        ON_THE_GROUND = 17,
        TAKEOFF = 34,
        FLYING = 51,
        LANDING = 68,
        LANDING_NOW = 85,
        RETURNING_HOME = 96,
        RETURNING_HOME_LAND = 97,
        ESTOP = 119,
        PROCESSING_QUICK_LOOK = 136,
        UPLOADING_QUICK_LOOK = 153,
        READY_FOR_SHUTDOWN = 170,
        UNKNOWN = 171,
        // The end of a flight, continuing the nibble pattern above.
        PICTURE_TAKING_COMPLETE = 187,
        UNBOUND_AIRBORNE = 204
    }
}
