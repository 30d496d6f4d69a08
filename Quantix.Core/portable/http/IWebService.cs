/*
 * A web service found by its URL attributes; Run starts or stops it and ProcessRequest answers one
 * request.
 */
using System.Threading;
using com.ixberel.portable.application.framework;

namespace com.ixberel.portable.http
{
    public interface IWebService
    {
        bool Run { get; set; }

        IUrlAttributes UrlAttributes { get;}

        EnumHttpStatusCode ProcessRequest(ISimpleWebRequest simpleWebRequest, CancellationToken cancellationToken);
    }
}
