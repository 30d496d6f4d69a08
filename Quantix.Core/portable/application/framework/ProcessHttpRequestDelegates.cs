/*
 * Two request handler signatures: the asynchronous one takes the request and a cancellation token,
 * while the synchronous internal one also receives a string dictionary named requestJson and
 * returns the status directly.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace com.ixberel.portable.application.framework
{
    public delegate Task<EnumHttpStatusCode> ProcessHttpRequest(
        ISimpleWebRequest simpleWebRequest,
        CancellationToken cancellationToken);

    public delegate EnumHttpStatusCode ProcessHttpRequestInternal(
        ISimpleWebRequest simpleWebRequest,
        CancellationToken cancellationToken,
        IDictionary<string, string> requestJson);
}
