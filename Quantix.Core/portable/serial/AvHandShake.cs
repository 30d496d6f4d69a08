/*
 * Lists the flow-control modes a serial port may use: none, RTS, XON/XOFF or both.
 */
namespace com.ixberel.portable.serial {
    public enum AvHandShake {
        // https://msdn.microsoft.com/en-us/library/system.io.ports.handshake(v=vs.110).aspx

        None,
        RequestToSend,
        RequestToSendXonXOff,
        XonXOff
    }
}
