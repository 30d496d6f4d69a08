/*
 * Sends raw HTTP/1.1 to the program's web server through the Http helper, after putting files into
 * the app's isolated storage. Covers GET, byte ranges, HEAD followed by a second request on one
 * kept-alive connection, error statuses and a local POST.
 */
using com.ixberel.portable.IsolatedStorage;
using System;
using System.IO;
using Xunit;

namespace Quantix.Tests
{
    public class WebServerTests
    {
        /// <summary>
        /// Matches the port the composed program serves on.
        /// </summary>
        private static string Host => "Host: localhost:" + Composition.Port;

        /// <summary>
        /// Writes content under a new folder named by a GUID, so runs never share a file, and
        /// returns the path as a URL: the space in "home page.html" becomes %20, which the server
        /// must decode to find the file.
        /// </summary>
        private static string StoreFile(string content)
        {
            var storage = Composition.Container.GetInstance<IIsolatedAppStorage>();
            var folder = "/quantix-tests-web/" + Guid.NewGuid().ToString("N");
            storage.CreateDirectory(folder);
            var path = folder + "/home page.html";
            using (var writer = new StreamWriter(storage.CreateFile(path)))
            {
                writer.Write(content);
            }
            return path.Replace(" ", "%20");
        }

        [Fact]
        public void ServesLocalFilesByGetRangeAndHead()
        {
            const string content = "<p>0123456789</p>";
            var url = StoreFile(content);

            var get = Http.Send($"GET {url} HTTP/1.1\r\n{Host}\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200 OK", get.Head);
            Assert.Contains("Content-Type: text/html", get.Head);
            Assert.Equal(content, get.Body);

            // The range is inclusive: offsets 3 to 6 of "<p>0123456789</p>" are "0123", and 17,
            // the full length, follows the slash.
            var range = Http.Send($"GET {url} HTTP/1.1\r\n{Host}\r\nRange: bytes=3-6\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 206", range.Head);
            Assert.Contains($"Content-Range: bytes 3-6/{content.Length}", range.Head);
            Assert.Equal("0123", range.Body);

            // HEAD answers with the length and no body: the next response on the connection follows at once.
            using (var client = Http.Connect())
            {
                var stream = client.GetStream();
                Http.Write(stream, $"HEAD {url} HTTP/1.1\r\n{Host}\r\nConnection: keep-alive\r\n\r\nGET {url} HTTP/1.1\r\n{Host}\r\n\r\n");
                // headOnly stops reading after the headers, since a HEAD reply announces a length
                // but sends no body.
                var head = Http.Read(stream, headOnly: true);
                Assert.StartsWith("HTTP/1.1 200 OK", head.Head);
                Assert.Contains($"Content-Length: {content.Length}", head.Head);
                Assert.Equal(content, Http.Read(stream).Body);
            }
        }

        [Fact]
        public void AnswersFaultyRequestsWithTheirStatus()
        {
            // Only the status line, the first line of the head, is checked.
            Assert.Contains(" 404 ", Http.Send($"GET /quantix-tests-web/missing.html HTTP/1.1\r\n{Host}\r\n\r\n").Head.Split('\n')[0]);
            // A request line without an HTTP version has two parts, not three.
            Assert.Contains(" 400 ", Http.Send("GET /only-two-parts\r\n\r\n").Head.Split('\n')[0]);
            Assert.Contains(" 405 ", Http.Send($"PUT /a.txt HTTP/1.1\r\n{Host}\r\n\r\n").Head.Split('\n')[0]);
        }

        [Fact]
        public void AnswersALocalPostWithAnEmptySuccess()
        {
            // A POST to a local path with an empty body must get 200 and a zero length.
            var post = Http.Send($"POST /quantix-tests-web/state.txt HTTP/1.1\r\n{Host}\r\nContent-Length: 0\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200 OK", post.Head);
            Assert.Contains("Content-Length: 0", post.Head);
        }
    }
}
