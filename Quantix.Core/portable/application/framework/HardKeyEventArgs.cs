/*
 * Carries a key press as a virtual-key code and an optional character; ToString prefers the
 * character, so code 13 with no character prints "13".
 */
using System;

namespace com.ixberel.portable.application.framework
{
    public partial class HardKeyEventArgs : EventArgs
    {
        public int VKCode;
        public string Character;

        public override string ToString()
        {
            return string.IsNullOrEmpty(Character) ? VKCode.ToString() : Character;
        }

        public HardKeyEventArgs(int VKCode, string Character)
        {
            this.VKCode = VKCode;
            this.Character = Character;
        }
    }
}
