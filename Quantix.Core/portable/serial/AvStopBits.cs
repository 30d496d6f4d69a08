/*
 * Lists stop-bit counts that close each character on a serial line.
 */
namespace com.ixberel.portable.serial {
    public enum AvStopBits {
        // https://msdn.microsoft.com/en-us/library/system.io.ports.stopbits(v=vs.110).aspx

        None,
        One,
        OnePointFive,
        Two,
    }
}
