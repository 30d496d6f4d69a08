/*
 * Handles the "set_view_mode" command of the host_device web service. WebServiceBase parses each
 * request and finds its command. SetViewMode is put in the dispatcher table when Run is set to
 * true; it checks the requested view mode and writes the response. A request succeeds only as a
 * POST whose JSON body carries cmd "set_view_mode" and a "view_mode" value from the list tested in
 * SetViewMode; anything else gets a failure response.
 */
using System.Collections.Generic;
using System.Threading;
using com.ixberel.portable.application.framework;

namespace com.ixberel.portable.http
{
    public class HostDeviceApi : WebServiceBase
    {
        private readonly IHostDevice hostDevice;
        /// <summary>
        /// Serves both as the dispatcher table key and as the cmd value SetViewMode checks for, so
        /// changing it changes both at once.
        /// </summary>
        protected const string CMD_SET_VIEW_MODE = "set_view_mode";

        protected const string VIEW_MODE = "view_mode";
        protected const string VIDEO_ONLY = "video_only";
        protected const string WEBVIEW_ONLY = "webview_only";

        protected const string SPLIT_VIDEO_WEBVIEW_EQUAL = "split_video_webview_equal";
        protected const string SPLIT_VIDEO_MAJOR_WEBVIEW_MINOR_UPPER_RIGHT = "split_video_major_webview_minor_upper_right";
        protected const string SPLIT_WEBVIEW_MAJOR_VIDEO_MINOR_UPPER_RIGHT = "split_webview_major_video_minor_upper_right";
        protected const string SPLIT_VIDEO_MAJOR_WEBVIEW_MINOR_LEFT_TOOLBAR = "split_video_major_webview_minor_left_toolbar";
        protected const string SPLIT_VIDEO_MAJOR_WEBVIEW_MINOR_LEFT_RIGHT_TOOLBAR = "split_video_major_webview_minor_left_right_toolbar";
        protected const string SPLIT_VIDEO_MAJOR_WEBVIEW_MINOR_HAMBURGER_TOOLBAR = "split_video_major_webview_minor_hamburger_toolbar";

        public HostDeviceApi(IHostDevice hostDevice)
            : base("av", 
                "pgcs", 
                "host_device")
        {
            this.hostDevice = hostDevice;
        }

        /// <summary>
        /// Reached through the dispatcher. For a POST the dispatcher passes the parsed JSON body,
        /// so jsonDictionary is non-null whenever a command was found; for GET or DELETE it is
        /// null, but the request-type check stops the method before it is used. Writes its own
        /// success or failure response and returns the same status.
        /// </summary>
        protected EnumHttpStatusCode SetViewMode(ISimpleWebRequest simpleWebRequest,
            CancellationToken cancellationToken, IDictionary<string, string> jsonDictionary)
        {
            EnumHttpStatusCode enumHttpStatusCodeResult = EnumHttpStatusCode.BadRequest;
            // A cancelled token or any method other than POST falls through to the failure write
            // below with BadRequest.
            if (!cancellationToken.IsCancellationRequested && simpleWebRequest.RequestType == EnumRequestType.Post)
            {
                enumHttpStatusCodeResult = EnumHttpStatusCode.BadRequest;

                var cmd = GetCommand(jsonDictionary);
                if (!string.IsNullOrEmpty(cmd) &&
                    cmd.Equals(CMD_SET_VIEW_MODE))
                {
                    var success = false;

                    string jsonValue;

                    // Values are compared with ordinal, case-sensitive Equals. For example,
                    // "video_only" gives Ok, while "Video_Only", a missing view_mode key or any
                    // string not tested here leaves success false and the status BadRequest.
                    if (jsonDictionary.TryGetValue(VIEW_MODE, out jsonValue))
                    {
                        if (jsonValue.Equals(VIDEO_ONLY))
                        {
                            success = true;
                        }
                        else if (jsonValue.Equals(WEBVIEW_ONLY))
                        {
                            success = true;
                        }
                        else if (jsonValue.Equals(SPLIT_VIDEO_WEBVIEW_EQUAL))
                        {
                            success = true;
                        }
                        else if (jsonValue.Equals(SPLIT_VIDEO_MAJOR_WEBVIEW_MINOR_UPPER_RIGHT))
                        {
                            success = true;
                        }
                        else if (jsonValue.Equals(SPLIT_VIDEO_MAJOR_WEBVIEW_MINOR_LEFT_TOOLBAR))
                        {
                            success = true;
                        }
                        else if (jsonValue.Equals(SPLIT_VIDEO_MAJOR_WEBVIEW_MINOR_LEFT_RIGHT_TOOLBAR))
                        {
                            success = true;
                        }
                    }

                    if (success)
                    {
                        enumHttpStatusCodeResult = EnumHttpStatusCode.Ok;
                        WriteSuccessHeader(simpleWebRequest.OutputStreamWriter);
                    }
                }
            }

            if (enumHttpStatusCodeResult != EnumHttpStatusCode.Ok)
            {
                WriteFailureHeaderAndBody(enumHttpStatusCodeResult, simpleWebRequest.OutputStreamWriter);
            }

            return enumHttpStatusCodeResult;
        }

        protected override void ConditionallyInitializeDispatcherTable()
        {
            // The emptiness check lets Run be set to true more than once, since Dictionary.Add
            // would throw on a second insert of the same key.
            if (dispatcherTable.Count == 0)
            {
                dispatcherTable.Add(CMD_SET_VIEW_MODE, SetViewMode);
            }
        }
    }
}
