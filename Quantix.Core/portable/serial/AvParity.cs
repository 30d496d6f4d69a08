/*
 * Lists the parity-bit schemes a serial port can apply to each character.
 */
namespace com.ixberel.portable.serial {
    public enum AvParity {
        // https://msdn.microsoft.com/en-us/library/system.io.ports.parity(v=vs.110).aspx

        None,
        Odd,
        Even,
        Mark,
        Space
    }
}
