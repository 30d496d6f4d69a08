/*
 * Carries the integer code of one hardware key press, fixed when the event data is created.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;

namespace com.ixberel.portable.application.framework
{
    public partial class HardKeyEventArgs: EventArgs
    {
        public HardKeyEventArgs(int hardKeyCode)
        {
            HardKeyCode = hardKeyCode;
        }
        public int HardKeyCode {get;}
    }
}
