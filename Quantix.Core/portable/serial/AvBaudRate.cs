/*
 * Names the serial line speeds a port can use; each member's value is the rate in bits per second,
 * and zero means Unknown.
 */
namespace com.ixberel.portable.serial {
    public enum AvBaudRate {
        // standard rates: https://en.wikipedia.org/wiki/Serial_port
        // exact mapping for no-Windows platforms
        Unknown =  0,   
        R300    =  300,
        R600    =  600,
        R1200   =  1200,
        R2400   =  2400, 
        R4800   =  4800,
        R9600   =  9600,
        R14400  =  14400,   
        R19200  =  19200,
        R28800  =  28800,
        R38400  =  38400,
        R57600  =  57600,
        R115200 = 115200,
        R230400 = 230400,
        /// <summary>
        /// These aliases share R9600's value.
        /// </summary>
        B_9600 = R9600,
        Baud9600 = R9600,
        Baud57600 = R57600
    }
}
