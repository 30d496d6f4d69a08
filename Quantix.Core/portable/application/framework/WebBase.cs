/*
 * Defines the shared web-layer vocabulary: a diagnostics delegate and enums for dock positions,
 * HTTP status codes, request methods, WebSocket opcodes and message kinds. The abstract WebBase
 * holds only constants: HTTP header names, preset header lines, protocol versions, size limits,
 * and the API parameter keys and command names. Most enums give several names to one value, so the
 * aliases compare equal. Enum.ToString on a shared value makes no promise about which name it
 * returns.
 */
using System;
using System.Text;


namespace com.ixberel.portable.application.framework
{
    public delegate void EngineeringDiagnosticHandler(string jsonContent);
    public enum EnumDock
    {
        TOP,
        BOTTOM,
        LEFT,
        RIGHT,
        FILL,
        NONE
    }
    /// <summary>
    /// Each value equals the HTTP status number, so (int)ERROR_NOT_FOUND is 404. The ERROR_ prefix
    /// also covers the 3xx codes.
    /// </summary>
    public enum EnumHttpStatusCode
    {
        UPGRADE_TO_WEBSOCKET = 101,
        OK = 200,
        ERROR_MOVED_PERMANENTLY = 301,
        ERROR_FOUND = 302,
        ERROR_SEE_OTHER = 303,
        ERROR_NOT_MODIFIED = 304,
        ERROR_BAD_REQUEST = 400,
        ERROR_FORBIDDEN = 403,
        ERROR_NOT_FOUND = 404,
        ERROR_METHOD_NOT_ALLOWED = 405,
        ERROR_REQUEST_TIMEOUT = 408,
        ERROR_URI_TOO_LONG = 414,
        ERROR_INTERNAL = 500,
        ERROR_METHOD_NOT_IMPLEMENTED = 501,
        SwitchingProtocols = UPGRADE_TO_WEBSOCKET,
        Ok = OK,
        BadRequest = ERROR_BAD_REQUEST,
        NotFound = ERROR_NOT_FOUND,
        MethodNotAllowed = ERROR_METHOD_NOT_ALLOWED,
        RequestTimeout = ERROR_REQUEST_TIMEOUT,
        InternalError = ERROR_INTERNAL,
        InternalServerError = ERROR_INTERNAL
    }
    /// <summary>
    /// GET is 0 and the order runs to UNKNOWN (6) and Trace (7). ProcessRequest has no case for
    /// Trace and throws ArgumentOutOfRangeException. NULL is the same value as UNKNOWN.
    /// </summary>
    public enum EnumRequestType
    {
        GET = 0,
        POST,
        HEAD,
        PUT,
        DELETE,
        OPTIONS,
        UNKNOWN,
        Trace,
        Get = GET,
        Post = POST,
        Head = HEAD,
        Put = PUT,
        Delete = DELETE,
        Options = OPTIONS,
        NULL = UNKNOWN
    }
    /// <summary>
    /// The values match the WebSocket frame opcodes and must not be renumbered. OpCodeForRetry is
    /// no opcode: it stands for "nothing valid read yet".
    /// </summary>
    public enum EnumWebSocketOpCode
    {
        CONTINUATION_FRAME = 0,
        TEXT_FRAME = 1,
        BINARY_FRAME = 2,
        CONNECTION_CLOSE = 8,
        PING = 9,
        PONG = 10,
        OpCodeForRetry = -1,
        OpCodeContinueFrame = CONTINUATION_FRAME,
        OpCodeTextFrame = TEXT_FRAME,
        OpCodeBinaryFrame = BINARY_FRAME,
        OpCodeConnectionClose = CONNECTION_CLOSE,
        OpCodePingFrame = PING,
        OpCodePongFrame = PONG
    }
    /// <summary>
    /// The server raises Open, RecvMessage, RecvBytes and Close; controllers read them as OPENING,
    /// DATA, BINARY and CLOSING.
    /// </summary>
    public enum EnumWsMessageType
    {
        TEXT,
        BINARY,
        /// <summary>
        /// ADD is 2 and REMOVE is 3. Their aliases mark a socket opening or closing.
        /// </summary>
        ADD,
        REMOVE,
        RecvMessage = TEXT,
        DATA = TEXT,
        RecvBytes = BINARY,
        Open = ADD,
        OPENING = ADD,
        Close = REMOVE,
        CLOSING = REMOVE
    }
    /// <summary>
    /// Holds only constants. Because const values are fixed at compile time, code built against
    /// this class keeps the old values until it is rebuilt.
    /// </summary>
    public abstract class WebBase
    {
        #region HTTP
        public const string HTTP_VERSION_AUTO_CLOSE = "HTTP/1.0";

        public const string HTTP_VERSION_KEEP_ALIVE = "HTTP/1.1";
        /// <summary>
        /// "HTTP/1.0" with "HTTP/" removed parses to Version 1.0. These are static readonly rather
        /// than const because Version cannot be a const type.
        /// </summary>
        public static readonly Version ProtocolVersion10 = Version.Parse(HTTP_VERSION_AUTO_CLOSE.Replace("HTTP/", ""));

        public static readonly Version ProtocolVersion11 = Version.Parse(HTTP_VERSION_KEEP_ALIVE.Replace("HTTP/", ""));

        public const string CONTENT_TYPE_TEXT_HTML = "text/html";

        /// <summary>
        /// The interim reply for a request that sent "Expect: 100-continue".
        /// </summary>
        public const string HTTP11_CONTINUE_RESPONSE = "HTTP/1.1 100 Continue";

        public const char NEW_LINE = '\n';

        public const char RETURN = '\r';

        /// <summary>
        /// Matches the -1 that Stream.ReadByte returns at the end of the stream.
        /// </summary>
        public const int END_OF_STREAM = -1;

        protected const string HTTP_METHOD_GET = "GET";

        protected const string HTTP_METHOD_POST = "POST";

        protected const string HTTP_METHOD_HEAD = "HEAD";

        protected const string SPACE = " ";

        protected const string FORWARD_SLASH_DIRECTORY_SEPARATOR = "/";

        protected const string HTTP_RESPONSE_OK = "200 OK";

        /// <summary>
        /// Concatenates to "HTTP/1.0 200 OK", and the 1.1 form gives "HTTP/1.1 200 OK".
        /// </summary>
        protected const string HTTP_RESPONSE_VERSION_1_0_OK = HTTP_VERSION_AUTO_CLOSE + SPACE + HTTP_RESPONSE_OK;

        protected const string HTTP_RESPONSE_VERSION_1_1_OK = HTTP_VERSION_KEEP_ALIVE + SPACE + HTTP_RESPONSE_OK;

        protected const string HTTP_RESPONSE_VERSION_1_1_PARTIAL_CONTENT = HTTP_VERSION_KEEP_ALIVE + SPACE + "206 Partial Content";

        protected const string HTTP_HEADER_KEY_CONTENT_LENGTH = "Content-Length";

        /// <summary>
        /// Refers to a constant declared further down. C# resolves const values regardless of
        /// declaration order, so this gives "Connection: close".
        /// </summary>
        protected const string HTTP_HEADER_CONNECTION_CLOSE = HTTP_HEADER_KEY_CONNECTION + ": " + "close";

        /// <summary>
        /// Formatting it with 300 gives "Keep-Alive: timeout=300, max=65535".
        /// </summary>
        protected const string HTTP_HEADER_KEEP_ALIVE_TEMPLATE = HTTP_HEADER_KEY_KEEP_ALIVE + ": " + "timeout={0}, max=65535";

        /// <summary>
        /// Evaluates to "Connection: Keep-Alive".
        /// </summary>
        protected const string HTTP_HEADER_CONNECTION_KEEP_ALIVE = HTTP_HEADER_KEY_CONNECTION + ": " + HTTP_HEADER_KEY_KEEP_ALIVE;

        /// <summary>
        /// This is a header value only, without the "Content-Type:" name.
        /// HTTP_HEADER_SERVER_SIMPLE, by contrast, is a complete header line.
        /// </summary>
        protected const string HTTP_HEADER_CONTENT_TYPE_TEXT_HTML = "text/html; charset=iso-8859-1";

        protected const string HTTP_HEADER_KEY_CONTENT_TYPE = "Content-Type";

        protected const string HTTP_HEADER_KEY_CONNECTION = "Connection";

        protected const string HTTP_HEADER_CONNECTION_TOLOWER = "connection";

        protected const string HTTP_HEADER_KEEP_ALIVE_TOLOWER = "keep-alive";

        protected const string HTTP_HEADER_KEY_KEEP_ALIVE = "Keep-Alive";

        protected const string HTTP_HEADER_SERVER_SIMPLE = "Server: Simple HTTP Server";

        protected const string HTTP_HEADER_KEY_HOST = "Host";

        protected const string HTTP_HEADER_KEY_ETAG = "ETag";

        protected const string HTTP_HEADER_LAST_MODIFIED_KEY = "Last-Modified";

        protected const string HTTP_HEADER_KEY_IF_MODIFIED_SINCE = "If-Modified_Since:";

        protected const string HTTP_HEADER_KEY_EXPECT = "Expect";

        protected const string HTTP_HEADER_KEY_IF_UNMODIFIED_SINCE = "If-Unmodified-Since";

        protected const string HTTP_HEADER_KEY_RANGE = "Range";

        protected const string HTTP_HEADER_KEY_CONTENT_RANGE = "Content-Range";

        protected const string HTTP_HEADER_KEY_TRANSFER_ENCODING = "Transfer-Encoding";

        protected const string HTTP_HEADER_VALUE_TRANSFER_ENCODING_CHUNKED = "chunked";

        protected const string HTTP_HEADER_VALUE_TRANSFER_ENCODING_COMPRESS = "compress";

        protected const string HTTP_HEADER_VALUE_TRANSFER_ENCODING_DEFLATE = "deflate";

        protected const string HTTP_HEADER_VALUE_TRANSFER_ENCODING_GZIP = "gzip";

        protected const string HTTP_HEADER_VALUE_TRANSFER_ENCODING_IDENTITY = "identity";

        protected const string HTTP_HEADER_KEY_ACCEPT = "Accept";

        protected const string HTTP_HEADER_KEY_ACCEPT_CHARSET = "Accept-Charset";

        protected const string HTTP_HEADER_KEY_ACCEPT_ENCODING = "Accept-Encoding";

        protected const string HTTP_HEADER_KEY_ACCEPT_LANGUAGE = "Accept-Language";

        protected const string HTTP_HEADER_KEY_REFERER = "Referer";

        protected const string HTTP_HEADER_KEY_ALLOW = "Allow";

        protected const string HTTP_HEADER_KEY_USER_AGENT = "User-Agent";

        protected const string HTTP_HEADER_KEY_UPGRADE = "Upgrade";

        protected const string HTTP_HEADER_KEY_SEC_WEBSOCKET_KEY = "Sec-WebSocket-Key";

        protected const string HTTP_HEADER_KEY_SEC_WEBSOCKET_VERSION = "Sec-WebSocket-Version";

        protected const string HTTP_HEADER_KEY_SEC_WEBSOCKET_PROTOCOL = "Sec-WebSocket-Protocol";

        protected const string HTTP_HEADER_KEY_SEC_WEBSOCKET_ACCEPT = "Sec-WebSocket-Accept";

        protected const string HTTP_HEADER_VALUE_WEBSOCKET = "websocket";

        /// <summary>
        /// In the WebSocket handshake this fixed GUID is appended to the client's Sec-WebSocket-Key
        /// before hashing, to form the Sec-WebSocket-Accept value.
        /// </summary>
        protected const string HTTP_WEBSOCKET_MAGIC_STRING = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>
        /// 300 seconds, which is five minutes.
        /// </summary>
        protected const int HTTP_HEADER_KEEP_ALIVE_MAX_SECONDS = 300;

        /// <summary>
        /// 65536 bytes, which is 64 KiB.
        /// </summary>
        protected const int HTTP_REQUEST_MAX_SIZE = 65536;

        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes.
        /// </summary>
        protected const int MAX_FILE_SIZE_BEFORE_CLIENT_MUST_REQUEST_FILE_IN_CHUNKS = 2 * 1024 * 1024; // no more than 2M at a time

        protected const string LOCALHOST = "Localhost";
        #endregion

        #region Api
        protected const string API = "api/";
        /// <summary>
        /// The command key that ApplicationBase reads from the GET query string or the JSON body.
        /// </summary>
        protected const string CMD = "cmd";

        /// <summary>
        /// Command names that ApplicationBase registers in its dispatcher table on the first
        /// request.
        /// </summary>
        protected const string CMD_SET_UI_CONTROL_PARMS = "set_ui_control_parms";
        protected const string CMD_GET_UI_CONTROL_PARMS = "get_ui_control_parms";
        protected const string DOCK = "dock";
        /// <summary>
        /// SetUiControlParms compares these dock values exactly, so only the lowercase spellings
        /// change the dock.
        /// </summary>
        protected const string DOCK_TOP = "top";
        protected const string DOCK_BOTTOM = "bottom";
        protected const string DOCK_LEFT = "left";
        protected const string DOCK_RIGHT = "right";
        protected const string DOCK_NONE = "none";
        protected const string DOCK_FILL = "fill";
        protected const string VISIBLE = "visible";
        protected const string WIDTH_PERCENT = "width_percent";
        protected const string WIDTH_MM = "width_mm";
        /// <summary>
        /// SetUiControlParms and GetUiControlParms read and write the _PIXELS forms of width,
        /// height, top and left.
        /// </summary>
        protected const string WIDTH_PIXELS = "width_pixels";
        protected const string HEIGHT_PERCENT = "height_percent";
        protected const string HEIGHT_MM = "height_mm";
        protected const string HEIGHT_PIXELS = "height_pixels";
        protected const string TOP_PERCENT = "top_percent";
        protected const string TOP_MM = "top_mm";
        protected const string TOP_PIXELS = "top_pixels";
        protected const string LEFT_PERCENT = "left_percent";
        protected const string LEFT_MM = "left_mm";
        protected const string LEFT_PIXELS = "left_pixels";
        protected const string PARENT_WIDTH_PIXELS = "parent_width_pixels";
        protected const string PARENT_HEIGHT_PIXELS = "parent_height_pixels";
        protected const string URL = "url";
        /// <summary>
        /// For these two keys only their presence matters to SetUiControlParms.
        /// </summary>
        protected const string BRING_TO_TOP = "bring_to_top";
        protected const string SEND_TO_BOTTOM = "send_to_bottom";
        protected const string ASPECT_RATIO = "aspect_ratio";
        protected const string NOT_IN_USE = "-1";
        #endregion
    }
}
