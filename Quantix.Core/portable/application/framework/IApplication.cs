/*
 * Defines what ApplicationBase implements: URL attributes, a resource assembly, zip resource names
 * for static content, a menu name and a home page. ProcessRequest answers one web request and
 * returns an HTTP status code.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace com.ixberel.portable.application.framework
{
    public interface IApplication
    {
        IUiControl UiControl
        {
            get;
        }

        IUrlAttributes UrlAttributes { get; }

        Assembly ReferencedAssembly { get; }

        string DefaultFullyQualifiedZipFileResourceName { get; }

        IReadOnlyDictionary<string, string> FullyQualifiedResourceZipFileNameLookup { get; }

        string HomePageUrl { get; }

        string MenuName { get; }

        bool HasStaticContent { get; }

        bool SupportsDesiredLocalePathSuffix(string localeSuffix);

        EnumHttpStatusCode ProcessRequest(ISimpleWebRequest simpleWebRequest, CancellationToken cancellationToken);
    }
}
