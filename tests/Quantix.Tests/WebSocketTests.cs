/*
 * Drives the program's WebSocket endpoint from a raw TCP client that performs the upgrade
 * handshake and writes and reads frames by hand, then checks what IWebSocketManager raises and
 * keeps for each URL. Events subscribes to the manager's WebSocketEvent and queues only the events
 * for one URL, and Next takes the next queued event within a 10 s limit. Each test therefore
 * builds a fresh URL from a Guid, which keeps other connections' events out. One test walks a
 * single connection through text, split, binary, ping, server push and close; the other checks
 * that a dropped earlier page does not remove a later connection on the same URL.
 */
using com.ixberel.portable.application.framework;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Quantix.Tests
{
    public class WebSocketTests
    {
        /// <summary>
        /// Frame opcodes as the WebSocket protocol defines them.
        /// </summary>
        private const int Text = 1, Binary = 2, Close = 8, Ping = 9, Pong = 10;

        /// <summary>
        /// A browser-side WebSocket on the program's server, with the events the server raises for it.
        /// </summary>
        internal sealed class Client : IDisposable
        {
            public readonly TcpClient Tcp = Http.Connect();
            public readonly Stream Stream;

            public Client(string url)
            {
                Stream = Tcp.GetStream();
                // The fixed key makes the server's Sec-WebSocket-Accept reply predictable, and the
                // path places the test URL under the server's WebSocket prefix.
                Http.Write(Stream, $"GET /av.ews.ws{url} HTTP/1.1\r\nHost: localhost\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                   "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
                // Only the response head is read here; frames follow it on the same stream.
                Handshake = Http.Read(Stream, headOnly: true).Head;
            }

            public string Handshake { get; }

            /// <summary>
            /// A split frame arrives a byte at a time up to its payload, as a slow network may deliver it.
            /// </summary>
            public void Send(int opCode, byte[] payload, bool split = false)
            {
                // Client frames must be masked, so each payload byte is XORed with mask byte i %
                // 4.
                var mask = new byte[] { 0x12, 0x34, 0x56, 0x78 };
                var frame = new MemoryStream();
                // 0x80 sets FIN, so each frame carries a whole message.
                frame.WriteByte((byte)(0x80 | opCode));
                // Lengths under 126 go in the second byte beside the mask bit. For 126 and up,
                // that byte holds 126 and the length follows as two big-endian bytes; for 200
                // bytes the header starts 0xFE, 0x00, 0xC8.
                frame.WriteByte((byte)(0x80 | Math.Min(payload.Length, 126)));
                if (payload.Length >= 126) frame.Write(new[] { (byte)(payload.Length >> 8), (byte)payload.Length });
                frame.Write(mask);
                // header counts the bytes before the payload: 6 for a short frame, or 8 with the
                // extended length. A split 200-byte frame is therefore sent as 8 single bytes and
                // then 200 bytes at once.
                var header = (int)frame.Length;
                for (var i = 0; i < payload.Length; i++) frame.WriteByte((byte)(payload[i] ^ mask[i % 4]));
                // NoDelay sends each single-byte write at once instead of letting the writes be
                // coalesced.
                Tcp.NoDelay = true;
                for (var i = 0; split && i < header; i++)
                {
                    Stream.WriteByte(frame.GetBuffer()[i]);
                    System.Threading.Thread.Sleep(50);
                }
                // When the frame is split, the header bytes have already been sent, so writing
                // starts after them.
                Stream.Write(frame.ToArray(), split ? header : 0, (int)frame.Length - (split ? header : 0));
            }

            public void Send(string text) => Send(Text, Encoding.UTF8.GetBytes(text));

            public (int OpCode, string Payload) Receive()
            {
                var byte1 = Stream.ReadByte();
                var length = Stream.ReadByte() & 0x7F;
                // Server frames carry no mask, so the payload follows the length directly. A
                // length of 126 reads two more bytes as a big-endian length.
                var payload = new byte[length == 126 ? Stream.ReadByte() << 8 | Stream.ReadByte() : length];
                Stream.ReadExactly(payload);
                // The low four bits of the first byte hold the opcode.
                return (byte1 & 0x0F, Encoding.UTF8.GetString(payload));
            }

            public void Dispose() => Tcp.Dispose();
        }

        private static BlockingCollection<WebSocketEventArgs> Events(string url)
        {
            var events = new BlockingCollection<WebSocketEventArgs>();
            // The handler stays subscribed for the rest of the run, and the URL filter keeps other
            // tests' events out of this queue.
            Composition.Container.GetInstance<IWebSocketManager>().WebSocketEvent += (sender, e) =>
            {
                if (e.WebSocketUrl == url) events.Add(e);
            };
            return events;
        }

        private static WebSocketEventArgs Next(BlockingCollection<WebSocketEventArgs> events)
        {
            // Waits up to 10 s for the next event, so a missing event fails the test instead of
            // blocking it.
            Assert.True(events.TryTake(out var e, 10000), "no event");
            return e;
        }

        [Fact]
        public void ExchangesTextBinaryPingAndCloseWithTheManager()
        {
            var url = "/av.pgcs.test" + Guid.NewGuid().ToString("N") + "/ws/";
            var events = Events(url);
            var manager = Composition.Container.GetInstance<IWebSocketManager>();
            using (var client = new Client(url))
            {
                Assert.StartsWith("HTTP/1.1 101", client.Handshake);
                // The expected accept value is derived from the fixed request key, as the
                // WebSocket standard requires.
                Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", client.Handshake);
                Assert.Equal(EnumWsMessageType.OPENING, Next(events).MessageType);
                Assert.NotNull(manager.GetWebSocket(url));

                client.Send("hello");
                var message = Next(events);
                Assert.Equal(EnumWsMessageType.DATA, message.MessageType);
                Assert.Equal("hello", message.TextData);
                // Each text message from the page is answered with an internal_ack text frame.
                var ack = client.Receive();
                Assert.Equal(Text, ack.OpCode);
                Assert.Contains("\"cmd\": \"internal_ack\", \"hash\": \"99162322\"", ack.Payload);

                // A frame whose length and mask key come in pieces still reads whole.
                var longText = new string('q', 200);
                client.Send(Text, Encoding.UTF8.GetBytes(longText), split: true);
                Assert.Equal(longText, Next(events).TextData);
                Assert.Equal(Text, client.Receive().OpCode);

                // The page's own acknowledgement is neither raised nor acknowledged again.
                client.Send("{\"cmd\":\"internal_ack\",\"hash\":\"99162322\"}");
                client.Send(Binary, new byte[] { 1, 2, 3 });
                // The first event after the page's acknowledgement is the binary one, which shows
                // the acknowledgement raised no event.
                var bytes = Next(events);
                Assert.Equal(EnumWsMessageType.RecvBytes, bytes.MessageType);
                Assert.Equal(new byte[] { 1, 2, 3 }, bytes.BinaryData);

                client.Send(Ping, Encoding.UTF8.GetBytes("beat"));
                // The next frame received is the Pong, so neither the acknowledgement nor the
                // binary message made the server send a frame first.
                Assert.Equal((Pong, "beat"), client.Receive());

                // A message pushed by the manager reaches the page as a text frame.
                Assert.True(manager.SendWebSocketMessage(url, "{\"cmd\":\"status\"}"));
                Assert.Equal((Text, "{\"cmd\":\"status\"}"), client.Receive());

                client.Send(Close, new byte[0]);
                // The server answers the close frame with its own close frame, then raises CLOSING
                // and removes the socket.
                Assert.Equal(Close, client.Receive().OpCode);
                Assert.Equal(EnumWsMessageType.CLOSING, Next(events).MessageType);
                Assert.Null(manager.GetWebSocket(url));
            }
        }

        [Fact]
        public void ADroppedPageIsRemovedButNotItsReconnection()
        {
            var url = "/av.pgcs.test" + Guid.NewGuid().ToString("N") + "/ws/";
            var events = Events(url);
            var manager = Composition.Container.GetInstance<IWebSocketManager>();
            var first = new Client(url);
            // Each Next here consumes one OPENING event.
            Next(events);
            using (var second = new Client(url))
            {
                Next(events);
                // With two pages on one URL, the manager holds the socket of the second.
                var current = manager.GetWebSocket(url);

                // The first page drops without a close frame: its socket ends, the reconnection stays.
                first.Dispose();
                // Gives the server time to notice the dropped socket before the checks run.
                System.Threading.Thread.Sleep(500);
                Assert.Same(current, manager.GetWebSocket(url));
                Assert.Empty(events);

                // Ending the send side makes the server read the end of the stream, which closes
                // and removes this socket just as a close frame would.
                second.Tcp.Client.Shutdown(SocketShutdown.Send);
                Assert.Equal(EnumWsMessageType.CLOSING, Next(events).MessageType);
                Assert.Null(manager.GetWebSocket(url));
            }
        }
    }
}
