/*
 * Holds a plugin's description, which never changes after construction. The constructors store the
 * values given and build the URL attributes with the fixed "ws" part, and HasStaticContent is
 * derived from the resource lookup.
 */
using System.Collections.Generic;
using com.ixberel.portable.application.framework;

namespace com.ixberel.portable.http
{
    public class PluginAttributes : IPluginAttributes
    {
        /// <summary>
        /// A plugin with no static content, no icon and an instance per connection.
        /// </summary>
        public PluginAttributes(string siteName, string siteCode, string pluginName, int pluginPriority, string pluginDescription)
            : this(siteName, siteCode, pluginName, pluginPriority, pluginDescription, null, null, "", false)
        {
        }

        /// <summary>
        /// Values are stored as given, with no null or range checks, and the lookup dictionary is
        /// kept by reference.
        /// </summary>
        public PluginAttributes(string vendorName,
                                string productName,
                                string functionName,
                                int version,
                                string description,
                                string defaultFullyQualifiedZipFileResourceName,
                                IReadOnlyDictionary<string, string> fullyQualifiedResourceZipFileNameLookup,
                                string resourceIconUrl,
                                bool singletonInstanceOnly)
        {
            UrlAttributes = new UrlAttributes(vendorName, productName, functionName, "ws");

            Version = version;
            Description = description;

            DefaultFullyQualifiedZipFileResourceName = defaultFullyQualifiedZipFileResourceName;
            FullyQualifiedResourceZipFileNameLookup = fullyQualifiedResourceZipFileNameLookup;

            ResourceIconUrl = resourceIconUrl;
            SingletonInstanceOnly = singletonInstanceOnly;
        }

        public IUrlAttributes UrlAttributes { get; }

        public bool SingletonInstanceOnly { get; }

        public int Version { get; }

        public string Description { get; }

        public string DefaultFullyQualifiedZipFileResourceName { get; }

        public IReadOnlyDictionary<string, string> FullyQualifiedResourceZipFileNameLookup { get; }

        /// <summary>
        /// True only for a lookup with at least one entry: null gives false, an empty dictionary
        /// gives false, one entry gives true.
        /// </summary>
        public bool HasStaticContent => FullyQualifiedResourceZipFileNameLookup != null &&
                                        FullyQualifiedResourceZipFileNameLookup.Count > 0;

        public string ResourceIconUrl { get; }
    }
}
