/*
 * Gives the desired locale, its path suffix, and a lookup from locale to path suffix.
 */
using System.Collections.Generic;

namespace com.ixberel.portable.application.framework
{
    public interface ILocale
    {
        IReadOnlyDictionary<string, string> LocaleToPathSuffixLookup { get; }

        string DesiredLocalePathSuffix { get; }

        string DesiredLocale { get; }
    }
}
