/*
 * Posts JSON commands to the logger and host-device services over HTTP and checks their statuses.
 * The logger test also subscribes to Logger.Instance to see that a page's debug and error entries
 * reach the program log with TSDebug and TSError prefixes.
 */
using com.ixberel.portable;
using System.Collections.Generic;
using Xunit;

namespace Quantix.Tests
{
    public class WebServicesTests
    {
        [Fact]
        public void TheLoggerServiceLogsThePagesMessages()
        {
            var messages = new List<string>();
            OnMessageHandler handler = message => { lock (messages) messages.Add(message); };
            Logger.Instance.OnMessage += handler;
            try
            {
                // The non-ASCII characters must reach the logged message unchanged.
                var reply = Http.Post("/av.pgcs.logger/", "{\"cmd\":\"log\",\"debug\":\"map shown ünï\",\"error\":\"tile missing\"}");
                Assert.StartsWith("HTTP/1.1 200 OK", reply.Head);
            }
            finally
            {
                Logger.Instance.OnMessage -= handler;
            }
            // The handler may run on the server's thread, so the list is read under the same lock.
            lock (messages)
            {
                Assert.Contains("TSDebug: map shown ünï", messages);
                Assert.Contains("TSError: tile missing", messages);
            }
            // Logging takes a POST; an unknown command is not found.
            Assert.Contains(" 400 ", Http.Send("GET /av.pgcs.logger/?cmd=log HTTP/1.1\r\nHost: localhost\r\n\r\n").Head.Split('\n')[0]);
            Assert.Contains(" 404 ", Http.Post("/av.pgcs.logger/", "{\"cmd\":\"shout\"}").Head.Split('\n')[0]);
        }

        [Fact]
        public void TheHostDeviceServiceAcceptsOnlyKnownViewModes()
        {
            Assert.StartsWith("HTTP/1.1 200 OK", Http.Post("/av.pgcs.host_device/", "{\"cmd\":\"set_view_mode\",\"view_mode\":\"video_only\"}").Head);
            // A view mode outside the known set is a bad request.
            Assert.Contains(" 400 ", Http.Post("/av.pgcs.host_device/", "{\"cmd\":\"set_view_mode\",\"view_mode\":\"upside_down\"}").Head.Split('\n')[0]);
            // An OPTIONS request is answered once, with the options header: the next answer is the next request's.
            const string json = "{\"cmd\":\"set_view_mode\",\"view_mode\":\"webview_only\"}";
            using (var client = Http.Connect())
            {
                var stream = client.GetStream();
                // Content-Length uses json.Length, the character count, which equals the byte
                // count only because this JSON is ASCII.
                Http.Write(stream, "OPTIONS /av.pgcs.host_device/ HTTP/1.1\r\nHost: localhost\r\nConnection: keep-alive\r\n\r\n" +
                                   $"POST /av.pgcs.host_device/ HTTP/1.1\r\nHost: localhost\r\nContent-Length: {json.Length}\r\n\r\n{json}");
                Assert.StartsWith("HTTP/1.1 200 OK", Http.Read(stream).Head);
                var reply = Http.Read(stream).Head;
                Assert.StartsWith("HTTP/1.1 200 OK", reply);
                Assert.Contains("Content-Length: 0", reply);
            }
        }
    }
}
