/*
 * Contract for a radio: integer id, readiness flag and settable run switch.
 */
using System;

namespace com.ixberel.portable.gcs
{
    public interface IRadio
    {
        int UniqueId { get; }
        bool IsReady { get; }
        Boolean Run { get; set; }
    }
}
