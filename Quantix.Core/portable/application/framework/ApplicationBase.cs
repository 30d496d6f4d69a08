/*
 * Serves as the base for an embedded web application. It holds the application's URL attributes,
 * resource assembly and zip resource names for static content, and answers API requests.
 * ProcessRequest takes a "cmd" value from the query string or from a flat JSON body and looks it
 * up in a string-keyed handler table. That table is filled on the first request by
 * ConditionallyInitializeDispatcherTable, which subclasses may override to add commands. Each
 * handler writes the full HTTP response to the request's output writer and returns the status it
 * wrote. The two built-in commands read or set the geometry, dock and visibility of the optional
 * UiControl.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;

namespace com.ixberel.portable.application.framework
{
    public abstract class ApplicationBase : WebProcessorBase, IApplication
    {

        /// <summary>
        /// Maps a command name to its handler. Entries are added only while the table is empty, and
        /// Dictionary.Add throws ArgumentException on a duplicate key.
        /// </summary>
        protected IDictionary<string, ProcessHttpRequestInternal> dispatcherTable;

        protected ILocale locale;

        protected ProcessHttpRequest processDelegate = null;

        protected IUiControl uiControl;

        /// <summary>
        /// UrlAttributes is built first because HomePageUrl is derived from its BaseUrl.
        /// webSocketUrlTag defaults to "ws" when not passed.
        /// </summary>
        protected ApplicationBase(
            Assembly referencedAssembly,
            string defaultFullyQualifiedZipFileResourceName,
            IReadOnlyDictionary<string, string> fullyQualifiedResourceZipFileNameLookup,
            string vendorName,
            string productName,
            string functionName,
            string menuName,
            string webSocketUrlTag = "ws")
        {
            UrlAttributes = new UrlAttributes(vendorName, productName, functionName, webSocketUrlTag);
            ReferencedAssembly = referencedAssembly;
            DefaultFullyQualifiedZipFileResourceName = defaultFullyQualifiedZipFileResourceName;
            FullyQualifiedResourceZipFileNameLookup = fullyQualifiedResourceZipFileNameLookup;
            // "index.html" is appended to BaseUrl directly, with no separator inserted.
            HomePageUrl = UrlAttributes.BaseUrl + "index.html";
            MenuName = menuName;

            dispatcherTable = new Dictionary<string, ProcessHttpRequestInternal>();
            // UiControl starts null, so both UI commands answer 400 until a subclass assigns a
            // control.
            UiControl = null;
        }

        /// <summary>
        /// Anyone can read this, but only subclasses can assign it. While it is null,
        /// SetUiControlParms and GetUiControlParms write a bad-request response.
        /// </summary>
        public IUiControl UiControl
        {
            get { return uiControl; }
            protected set
            {
                uiControl = value;
            }
        }

        public IUrlAttributes UrlAttributes { get; }

        public Assembly ReferencedAssembly { get; }

        public string DefaultFullyQualifiedZipFileResourceName { get; }

        /// <summary>
        /// Keys are compared against locale path suffixes by SupportsDesiredLocalePathSuffix.
        /// </summary>
        public IReadOnlyDictionary<string, string> FullyQualifiedResourceZipFileNameLookup { get; protected set; }

        public string HomePageUrl { get; protected set; }

        public string MenuName { get; protected set; }

        /// <summary>
        /// True if either source of static content exists. For example, a null lookup together with
        /// an empty default name gives false, while a one-entry lookup gives true even with no
        /// default name.
        /// </summary>
        public bool HasStaticContent => (FullyQualifiedResourceZipFileNameLookup != null && FullyQualifiedResourceZipFileNameLookup.Count > 0) ||
                   !string.IsNullOrEmpty(DefaultFullyQualifiedZipFileResourceName);

        /// <summary>
        /// A null lookup gives false rather than throwing; otherwise the match follows the
        /// dictionary's own key comparer.
        /// </summary>
        public bool SupportsDesiredLocalePathSuffix(string localeSuffix) 
                    => FullyQualifiedResourceZipFileNameLookup != null && FullyQualifiedResourceZipFileNameLookup.ContainsKey(localeSuffix);

        public virtual EnumHttpStatusCode ProcessRequest(ISimpleWebRequest webRequest, CancellationToken cancellationToken)
        {
            // This must run before the switch so the handler lookup below sees the built-in
            // commands on the very first request.
            ConditionallyInitializeDispatcherTable();
            // requestCmd starts as "" so that a request carrying no command falls through to the
            // 404 branch.
            var requestCmd = "";
            IDictionary<string, string> requestJson = null;

            switch (webRequest.RequestType)
            {
                case EnumRequestType.GET:
                case EnumRequestType.HEAD:
                    // A cmd taken from the query string here can be replaced when control falls
                    // into the POST branch and a body is present.
                    if (webRequest.GetParams.ContainsKey(CMD))
                    {
                        webRequest.GetParams.TryGetValue(CMD, out requestCmd);
                    }
                    goto case EnumRequestType.POST; // no break;  GET and HEAD have optional content  

                case EnumRequestType.OPTIONS:
                    // The options header is the whole answer.
                    WriteOptionsHeader(webRequest.OutputStreamWriter);
                    return EnumHttpStatusCode.OK;

                case EnumRequestType.POST:
                    // The body is read up to its Content-Length; the connection stays open after it.
                    var postBuffer = new byte[webRequest.ContentLength];
                    // ReadAtLeast is called with throwOnEndOfStream false, so a stream that ends
                    // early decodes only the bytes that arrived. A Content-Length of 0 yields an
                    // empty string, which leaves requestJson null.
                    var postContent = System.Text.Encoding.UTF8.GetString(postBuffer, 0, webRequest.InputStreamReader.BaseStream.ReadAtLeast(postBuffer, postBuffer.Length, false));
                    if (!string.IsNullOrEmpty(postContent))
                    {
                        // The body must be a JSON object whose values convert to strings. A nested
                        // object value makes DeserializeObject throw, and nothing in this method
                        // catches it.
                        requestJson = JsonConvert.DeserializeObject<Dictionary<string, string>>(postContent);
                        // TryGetValue sets requestCmd even when the key is missing (to null). So a
                        // GET with ?cmd=x plus a JSON body without cmd ends in 404.
                        requestJson.TryGetValue(CMD, out requestCmd);
                    }
                    goto case EnumRequestType.PUT;  // no break;  apply the request

                case EnumRequestType.PUT:
                case EnumRequestType.DELETE:
                case EnumRequestType.UNKNOWN:
                    // Only a non-empty command found in the table is dispatched. PUT, DELETE and
                    // UNKNOWN enter here with requestCmd still "", so they always end in 404.
                    if (!string.IsNullOrEmpty(requestCmd))
                    {
                        ProcessHttpRequestInternal processHttpRequest = null;
                        if (dispatcherTable.TryGetValue(requestCmd, out processHttpRequest))
                        {
                            // The handler gets requestJson, which is null for a GET or HEAD
                            // without a body. The handler writes the response itself.
                            return processHttpRequest(webRequest, cancellationToken, requestJson);
                        }
                    }
                    WriteFailureHeaderAndBody(EnumHttpStatusCode.ERROR_NOT_FOUND, webRequest.OutputStreamWriter);
                    return EnumHttpStatusCode.ERROR_NOT_FOUND;

                default:
                    // Reached by Trace (value 7) and by any value outside the named cases.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The status stays 400 unless both requestJson and UiControl exist. Once inside the try,
        /// it is already OK, so a later conversion error is only logged and the changes applied
        /// before it remain. Example: {"visible":"true","width_pixels":"abc"} sets Visible, then
        /// Convert.ToInt32 throws FormatException, and the reply is still 200.
        /// </summary>
        protected EnumHttpStatusCode SetUiControlParms(ISimpleWebRequest webRequest, CancellationToken cancellationToken, IDictionary<string, string> requestJson)
        {
            var httpStatus = EnumHttpStatusCode.ERROR_BAD_REQUEST;
            if (requestJson != null && UiControl != null)
            {
                try
                {
                    httpStatus = EnumHttpStatusCode.OK;
                    string fieldValue;
                    if (requestJson.TryGetValue(VISIBLE, out fieldValue))
                    {
                        // The match is case-insensitive, so "TRUE" or "True" gives true. Anything
                        // else, such as "1" or "yes", sets false.
                        UiControl.Visible = fieldValue.ToLower().Equals("true");
                    }

                    if (requestJson.TryGetValue(DOCK, out fieldValue))
                    {
                        // The dock value is compared case-sensitively with the lowercase
                        // constants. "Fill" or "FILL" leaves the dock unchanged and the reply is
                        // still OK.
                        if (fieldValue.Equals(DOCK_BOTTOM))
                        {
                            UiControl.Dock = EnumDock.BOTTOM;
                        }
                        else if (fieldValue.Equals(DOCK_FILL))
                        {
                            UiControl.Dock = EnumDock.FILL;
                        }
                        else if (fieldValue.Equals(DOCK_LEFT))
                        {
                            UiControl.Dock = EnumDock.LEFT;
                        }
                        else if (fieldValue.Equals(DOCK_NONE))
                        {
                            UiControl.Dock = EnumDock.NONE;
                        }
                        else if (fieldValue.Equals(DOCK_RIGHT))
                        {
                            UiControl.Dock = EnumDock.RIGHT;
                        }
                        else if (fieldValue.Equals(DOCK_TOP))
                        {
                            UiControl.Dock = EnumDock.TOP;
                        }
                    }

                    if (requestJson.TryGetValue(WIDTH_PIXELS, out fieldValue))
                    {
                        // Convert.ToInt32 turns a null string into 0 and throws on text such as
                        // "12.5". That throw skips every remaining key.
                        UiControl.Width = Convert.ToInt32(fieldValue);
                    }

                    if (requestJson.TryGetValue(HEIGHT_PIXELS, out fieldValue))
                    {
                        UiControl.Height = Convert.ToInt32(fieldValue);
                    }

                    if (requestJson.TryGetValue(TOP_PIXELS, out fieldValue))
                    {
                        UiControl.Top = Convert.ToInt32(fieldValue);
                    }

                    if (requestJson.TryGetValue(LEFT_PIXELS, out fieldValue))
                    {
                        UiControl.Left = Convert.ToInt32(fieldValue);
                    }

                    if (requestJson.TryGetValue(BRING_TO_TOP, out fieldValue))
                    {
                        // The key's presence alone triggers the call and its value is ignored, so
                        // "bring_to_top":"false" still brings the control to the top. When both
                        // keys are sent, BringToTop runs before SendToBottom.
                        UiControl.BringToTop();
                    }

                    if (requestJson.TryGetValue(SEND_TO_BOTTOM, out fieldValue))
                    {
                        UiControl.SendToBottom();
                    }

                }
                catch (Exception e)
                {
                    Logger.Instance.LogException(e);
                }
            }
            // Only OK or ERROR_BAD_REQUEST can reach this point. A success reply carries
            // Content-Length "0" and an empty content type.
            if (httpStatus == EnumHttpStatusCode.OK)
            {
                WriteSuccessHeader(webRequest.OutputStreamWriter, "0", string.Empty);
            }
            else
            {
                WriteFailureHeaderAndBody(httpStatus, webRequest.OutputStreamWriter);
            }

            return httpStatus;
        }

        /// <summary>
        /// Reads no keys from requestJson but still requires it to be non-null. A GET that passes
        /// cmd only in the query string therefore gets 400.
        /// </summary>
        protected EnumHttpStatusCode GetUiControlParms(ISimpleWebRequest webRequest, CancellationToken cancellationToken, IDictionary<string, string> requestJson)
        {
            var httpStatus = EnumHttpStatusCode.ERROR_BAD_REQUEST;
            var json = string.Empty;
            if (requestJson != null && UiControl != null)
            {
                // Every value goes out as a string. Dock uses the enum name, for example
                // EnumDock.FILL gives "FILL", and Visible gives "True" or "False".
                var jsonParams = new Dictionary<string, string>
                {
                    {VISIBLE, UiControl.Visible.ToString()},
                    {DOCK, UiControl.Dock.ToString()},
                    {PARENT_HEIGHT_PIXELS, uiControl.ParentHeight.ToString()},
                    {PARENT_WIDTH_PIXELS, uiControl.ParentWidth.ToString()},
                    {WIDTH_PIXELS, uiControl.Width.ToString()},
                    {HEIGHT_PIXELS, uiControl.Height.ToString()},
                    {TOP_PIXELS, uiControl.Top.ToString()},
                    {LEFT_PIXELS, uiControl.Left.ToString()}
                }; 
                try
                {
                    json = JsonConvert.SerializeObject(jsonParams);
                    httpStatus = EnumHttpStatusCode.OK;
                }
                catch (Exception e)
                {
                    Logger.Instance.LogException(e);
                }
            }

            if (httpStatus == EnumHttpStatusCode.OK)
            {
                // Content-Length is the UTF-8 byte count, not the character count, so non-ASCII
                // text still gets the right length.
                WriteSuccessHeader(webRequest.OutputStreamWriter, System.Text.Encoding.UTF8.GetByteCount(json).ToString(), "application/json");
                webRequest.OutputStreamWriter.Write(json, true);
            }
            else
            {
                WriteFailureHeaderAndBody(httpStatus, webRequest.OutputStreamWriter);
            }

            return httpStatus;
        }

        /// <summary>
        /// Runs on every request but fills the table only while it is empty. An override that adds
        /// its own commands before calling the base leaves the count above zero, which skips the
        /// built-ins.
        /// </summary>
        protected virtual void ConditionallyInitializeDispatcherTable()
        {
            if (dispatcherTable.Count == 0)
            {
                dispatcherTable.Add(CMD_GET_UI_CONTROL_PARMS, GetUiControlParms);
                dispatcherTable.Add(CMD_SET_UI_CONTROL_PARMS, SetUiControlParms);
            }
        }
    
    }
}
