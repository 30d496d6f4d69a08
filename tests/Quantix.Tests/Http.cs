using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Quantix.Tests
{
    /// <summary>
    /// Speaks raw HTTP to the program's web server, so tests can send what a browser would and
    /// what it would not.
    /// </summary>
    public static class Http
    {
        public static TcpClient Connect()
        {
            return new TcpClient("127.0.0.1", Composition.Port) { ReceiveTimeout = 10000 };
        }

        /// <summary>
        /// Sends one request on a new connection and returns the response head and body.
        /// </summary>
        public static (string Head, string Body) Send(string request, bool headOnly = false)
        {
            using (var client = Connect())
            {
                var stream = client.GetStream();
                Write(stream, request);
                return Read(stream, headOnly);
            }
        }

        public static (string Head, string Body) Get(string url)
        {
            return Send($"GET {url} HTTP/1.1\r\nHost: localhost:{Composition.Port}\r\n\r\n");
        }

        public static (string Head, string Body) Post(string url, string json)
        {
            return Send($"POST {url} HTTP/1.1\r\nHost: localhost:{Composition.Port}\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(json)}\r\n\r\n{json}");
        }

        public static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads the head up to its blank line (the server ends lines with \n), then as many body
        /// bytes as Content-Length announces.
        /// </summary>
        public static (string Head, string Body) Read(Stream stream, bool headOnly = false)
        {
            var head = new StringBuilder();
            while (!head.ToString().Replace("\r", "").EndsWith("\n\n"))
            {
                var b = stream.ReadByte();
                if (b < 0) break;
                head.Append((char)b);
            }
            var length = Regex.Match(head.ToString(), @"Content-Length: (\d+)");
            var body = new byte[headOnly || !length.Success ? 0 : int.Parse(length.Groups[1].Value)];
            stream.ReadExactly(body);
            return (head.ToString(), Encoding.UTF8.GetString(body));
        }
    }
}
