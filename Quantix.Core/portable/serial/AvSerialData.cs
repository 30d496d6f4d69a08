namespace com.ixberel.portable.serial {
    /// <summary>
    /// Kind of data reported by the receive event.
    /// </summary>
    public enum AvSerialData {
        // https://msdn.microsoft.com/en-us/library/system.io.ports.serialdata(v=vs.110).aspx

        Chars,      // chars in the receive buffer
        Eof         // The end of the file character was read from the SerialPort object's input buffer.
    }
}
