/*
 * Declares the request-handler delegates and the read-only description of a plugin: its URL parts,
 * version, icon and zipped static resources.
 */
namespace com.ixberel.portable.http
{
    using com.ixberel.portable.application.framework;
    using System.Collections.Generic;
    public delegate EnumHttpStatusCode ProcessHttpRequest(ISimpleWebRequest simpleWebRequest, System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// PluginBase's dispatcher table maps commands to this type. WebServiceBase nests its own
    /// delegate with the same name and signature, and that one takes precedence inside that class.
    /// </summary>
    public delegate EnumHttpStatusCode ProcessHttpRequestInternal(ISimpleWebRequest simpleWebRequest, System.Threading.CancellationToken cancellationToken, IDictionary<string, string> requestJson);

    public interface IPluginAttributes
    {
        IUrlAttributes UrlAttributes { get;}

        bool SingletonInstanceOnly { get; }

        int Version { get; }

        string Description { get; }

        string DefaultFullyQualifiedZipFileResourceName { get; }

        IReadOnlyDictionary<string, string> FullyQualifiedResourceZipFileNameLookup { get; }

        bool HasStaticContent { get; }

        string ResourceIconUrl { get; }
    }
}
