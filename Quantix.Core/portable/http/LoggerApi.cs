/*
 * Lets a client send log lines to the process logger. WebServiceBase dispatches a POST whose JSON
 * body has cmd "log" to LogTypeScriptMessage, which writes each message it finds and answers Ok.
 */
using System.Collections.Generic;
using System.Threading;
using com.ixberel.portable.application.framework;

namespace com.ixberel.portable.http
{
    public class LoggerApi : WebServiceBase
    {
        private const string CMD_LOG = "log";
        private const string DEBUG = "debug";
        private const string WARNING = "warning";
        private const string ERROR = "error";

        public LoggerApi()
            : base("av",
                "pgcs",
                "logger")
        {
        }

        /// <summary>
        /// Checks debug, warning and error independently, so one request can log up to three lines,
        /// each prefixed with its level. For example, {"cmd":"log","debug":"a","error":"b"} logs
        /// "TSDebug: a" and "TSError: b". A request with cmd "log" but none of these keys still
        /// returns Ok with nothing logged.
        /// </summary>
        protected EnumHttpStatusCode LogTypeScriptMessage(ISimpleWebRequest simpleWebRequest,
            CancellationToken cancellationToken, IDictionary<string, string> jsonDictionary)
        {
            EnumHttpStatusCode enumHttpStatusCodeResult = EnumHttpStatusCode.BadRequest;
            // A cancelled token or a non-POST method is answered with BadRequest below.
            if (!cancellationToken.IsCancellationRequested && simpleWebRequest.RequestType == EnumRequestType.Post)
            {
                enumHttpStatusCodeResult = EnumHttpStatusCode.BadRequest;

                var cmd = GetCommand(jsonDictionary);
                if (!string.IsNullOrEmpty(cmd) && cmd.Equals(CMD_LOG))
                {
                    enumHttpStatusCodeResult = EnumHttpStatusCode.Ok;

                    string jsonValue;

                    if (jsonDictionary.TryGetValue(DEBUG, out jsonValue))
                    {
                        Logger.Instance.LogMessage("TSDebug: " + jsonValue);
                    }

                    if (jsonDictionary.TryGetValue(WARNING, out jsonValue))
                    {
                        Logger.Instance.LogMessage("TSWarning: " + jsonValue);
                    }

                    if (jsonDictionary.TryGetValue(ERROR, out jsonValue))
                    {
                        Logger.Instance.LogMessage("TSError: " + jsonValue);
                    }

                    WriteSuccessHeader(simpleWebRequest.OutputStreamWriter);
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
            if (dispatcherTable.Count == 0)
            {
                // Filled only while empty, so setting Run to true again does not re-add the key.
                dispatcherTable.Add(CMD_LOG, LogTypeScriptMessage);
            }
        }
    }
}
