/*
 * Flag values for access rights, which callers can combine bitwise.
 */
using System;

namespace com.ixberel.portable.storage.native
{
    [Flags]
    public enum Permissions
    {
        None = 0,
        Write = 1,
        Read = 2,
        /// <summary>
        /// Upper-case aliases of the same bits; Write | Read equals 3.
        /// </summary>
        WRITE = Write,
        READ = Read
    }
}
