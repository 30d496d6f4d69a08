/*
 * Declares a source of serial ports that lists available ports, looks one up by name and raises
 * events as ports appear or disappear.
 */
using System.Collections.Generic;

namespace com.ixberel.portable.serial {
    public delegate void SerialPortAdded(IAvSerialPort avSerialPort);
    public delegate void SerialPortRemoved(IAvSerialPort avSerialPort);

    public interface IAvSerialPortManager {

        event SerialPortAdded serialPortAdded;
        event SerialPortRemoved serialPortRemoved;

        IEnumerable<IAvSerialPort> AvailableSerialPorts { get; }

        IAvSerialPort GetPort(string portName);
    }
}
