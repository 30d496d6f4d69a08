/*
 * Gives the hosted applications both as a sequence and as a read-only lookup keyed by string.
 */
using System.Collections.Generic;

namespace com.ixberel.portable.application.framework
{
    public interface IApplicationManager 
    {
        IEnumerable<IApplication> Applications { get; }
        IReadOnlyDictionary<string, IApplication> ApplicationLookup { get; }
    }
}
