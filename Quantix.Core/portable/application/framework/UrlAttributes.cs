/*
 * Builds lowercase relative URL paths from vendor, product and function names, caching each path
 * on first read: "Foo", "Bar" and "Baz" give "/foo.bar.baz/" and, with the default tag,
 * "/foo.bar.baz/ws/".
 */
namespace com.ixberel.portable.application.framework
{
    public class UrlAttributes : IUrlAttributes
    {
        string baseUrl;
        string webSocketBaseUrl;

        public UrlAttributes(string vendorName, string productName, string functionName, string webSocketTag = "ws")
        {
            VendorName = vendorName;
            ProductName = productName;
            FunctionName = functionName;
            WebSocketTag = webSocketTag;
        }

        public string VendorName { get; }
       
        public string ProductName { get; }

        public string FunctionName { get; }

        public string WebSocketTag { get; }

        public string BaseUrl
        {
            get
            {
                if (string.IsNullOrEmpty(baseUrl))
                {
                    // Since the parts are read-only, the cached value never goes stale; null parts
                    // add nothing between the dots.
                    baseUrl = ("/" + VendorName + "." + ProductName + "." + FunctionName + "/").ToLower();
                }
                return baseUrl;
            }
        }

        public string WebSocketUrl
        {
            get
            {
                if (string.IsNullOrEmpty(webSocketBaseUrl))
                {
                    // Built on BaseUrl, so it shares that lowercase prefix.
                    webSocketBaseUrl = BaseUrl + WebSocketTag.ToLower() +"/";
                }
                return webSocketBaseUrl;
            }   
        }
    }

}
