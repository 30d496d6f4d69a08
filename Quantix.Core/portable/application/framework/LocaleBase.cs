/*
 * Maps locale names to language path suffixes through a dictionary shared by every instance, and
 * derives the suffix for the desired locale. The constructor fixes that locale at "US", so the
 * suffix resolves to "en".
 */
using System.Collections.Generic;

namespace com.ixberel.portable.application.framework
{
    public abstract class LocaleBase : ILocale
    {
        public static IReadOnlyDictionary<string, string> HostDeviceLocales;

        protected LocaleBase()
        {
            // Built once by the first constructed instance; later instances reuse it.
            if (HostDeviceLocales == null)
            {
                HostDeviceLocales = new Dictionary<string, string>
                {
                    { "US", "en" },
                    { "Canada", "en" },
                    { "Canada-French", "fr" },
                    { "China", "zh" },
                    { "France", "fr" },
                    { "German", "de" },
                    { "Italy", "it" },
                    { "Japan", "ja" },
                    { "Korea", "ko" },
                    { "PRC", "zh" },
                    { "Taiwan", "zh" },
                    { "UK", "en" },
                    { "Spanish", "es" }
                };
            }
            DesiredLocale = "US";
        }

        public string DesiredLocale { get; }

        public IReadOnlyDictionary<string, string> LocaleToPathSuffixLookup => HostDeviceLocales;

        public string DesiredLocalePathSuffix
        {
            get
            {
                // Lookups use exact, case-sensitive keys; a name not in the table, such as
                // "Brazil", falls back to "en".
                if (!HostDeviceLocales.TryGetValue(DesiredLocale, out string suffix))
                {
                    return "en";
                }
                return suffix;
            }
        }
    }
}
