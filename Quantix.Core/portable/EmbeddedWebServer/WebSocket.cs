/*
 * Runs one server-side WebSocket connection: it decodes masked client frames from the request's
 * input stream, rebuilds text or binary messages from fragments, and passes each finished message
 * to the manager as an event. It also writes unmasked frames back on the request's raw output
 * stream. ReadMessages is the blocking read loop and holds the frame state machine in the `state`,
 * `messageType` and collected-message fields. It answers pings with pongs, replies to each non-ack
 * text message with a JSON ack carrying a hash, and sends a close frame once the loop ends. Every
 * outgoing frame goes through SendToClient under one lock, so Send, SendBytes and the reader's own
 * replies can share the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using com.ixberel.portable.application.framework;

namespace com.ixberel.portable.EmbeddedWebServer
{
    /// <summary>
    /// http://tools.ietf.org/html/rfc6455#page-37
    /// </summary>
    public class WebSocket : WebSocketBase, IWebSocket
    {
        public const string PROTOCOL_DEFAULT = "";
        public const string EWS_WEBSOCKET_BASE = "/av.ews.ws/";
        public const string ACK = "internal_ack";
        public const string HASH = "hash";
        /// <summary>
        /// Compared against incoming text after all spaces are removed, so an ack that was sent
        /// with spaces still matches this compact prefix.
        /// </summary>
        protected const string ACK_KEY = "{\"cmd\":\"internal_ack\",\"hash\":";
        protected const int MASK_KEY_LEN = 4;
        /// <summary>
        /// Total attempts per byte or array read or write, counting the first one, before an
        /// IOException is thrown.
        /// </summary>
        private const int RETRIES_MAX = 3;

        protected bool closed;
        /// <summary>
        /// Reused for every incoming frame: each frame's four-byte mask overwrites the previous one
        /// before its payload is unmasked.
        /// </summary>
        protected byte[] maskKeyBuffer;
        /// <summary>
        /// Set by the first frame of a message, so later continuation frames know whether to add
        /// bytes or text.
        /// </summary>
        protected EnumMessageType messageType;
        /// <summary>
        /// Serializes whole frames so header and payload bytes from different senders cannot
        /// interleave on the stream.
        /// </summary>
        protected object sendLock;
        /// <summary>
        /// Frame state machine: it moves to waiting-for-continuation after a non-final first frame,
        /// goes back on a final frame, and any CLOSED value ends ReadMessages.
        /// </summary>
        protected EnumState state;
        protected ISimpleWebRequest webRequest;
        protected IWebSocketManager webSocketManager;
        protected Stream writeStream;

        /// <summary>
        /// </summary>
        /// <param name="simpleWebRequest" > </param>
        /// <param name="webSocketManager" > </param>
        public WebSocket(ISimpleWebRequest simpleWebRequest, IWebSocketManager webSocketManager)
        {
            state = EnumState.WAITING_FOR_START_OR_COMPLETE_MESSAGE;
            messageType = EnumMessageType.TEXT;
            closed = false;
            webRequest = simpleWebRequest;
            this.webSocketManager = webSocketManager;
            // Strips the embedded-server prefix from the URL, e.g. "/av.ews.ws/chat" becomes
            // "/chat"; Replace acts on every occurrence, not only the leading one.
            Url = webRequest.UrlStrippedOfGetParams.Replace(EWS_WEBSOCKET_BASE, "/");
            // A request without a subprotocol gets PROTOCOL_DEFAULT.
            Protocol = webRequest.WebSocketProtocol.Length > 0 ? webRequest.WebSocketProtocol : PROTOCOL_DEFAULT;

            maskKeyBuffer = new byte[MASK_KEY_LEN];
            sendLock = new object();
            // Frames are written to the writer's underlying stream, so they bypass the writer's
            // text encoding; the cast needs the request writer to be a StreamWriter.
            writeStream = ((StreamWriter)webRequest.OutputStreamWriter).BaseStream;
        }

        public string GetId(string baseUrl, string protocol)
        {
            // Plain concatenation: URL "/chat" with protocol "json" gives "/chatjson".
            return baseUrl + protocol;
        }

        public string Id
        {
            get
            {
                return GetId(Url, Protocol);
            }
        }

        public string Url { get; }

        public string Protocol { get; }

        public bool Send(string json)
        {
            // Returns true whatever happens on the wire, because SendToClient logs write failures
            // and does not report them.
            SendToClient(EnumWebSocketOpCode.OpCodeTextFrame, Encoding.UTF8.GetBytes(json), true, writeStream);
            return true;
        }

        public bool SendBytes(byte[] dataBytes)
        {
            SendToClient(EnumWebSocketOpCode.OpCodeBinaryFrame, dataBytes, true, writeStream);
            return true;
        }

        /// <summary>
        /// Data opcodes are valid in any frame, control opcodes (close, ping, pong) only when FIN
        /// is set, and any other value, including OpCodeForRetry, is invalid.
        /// </summary>
        protected bool IsValidOpCode(EnumWebSocketOpCode opCode, bool isLastFrame)
        {
            switch (opCode)
            {
                case EnumWebSocketOpCode.OpCodeContinueFrame:
                case EnumWebSocketOpCode.OpCodeTextFrame:
                case EnumWebSocketOpCode.OpCodeBinaryFrame:
                    return true;
                case EnumWebSocketOpCode.OpCodeConnectionClose:
                case EnumWebSocketOpCode.OpCodePingFrame:
                case EnumWebSocketOpCode.OpCodePongFrame:
                    return isLastFrame;
                default:
                    return false;
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="cancellationToken" > </param>
        public void ReadMessages(CancellationToken cancellationToken)
        {
            // Reads raw frame bytes from the reader's underlying stream; the cast needs the
            // request reader to be a StreamReader.
            Stream stream = ((StreamReader)webRequest.InputStreamReader).BaseStream;
            // Holds the text gathered from a fragmented text message until its final frame
            // arrives.
            string messageCollected = string.Empty;
            // Holds the bytes gathered from a fragmented binary message; it is created anew by
            // each binary start frame.
            byte[] messageReceived = null;

            while (!cancellationToken.IsCancellationRequested && state != EnumState.CLOSED)
            {
                try
                {
                    // OpCodeForRetry fails IsValidOpCode, so the scan loop below always reads at
                    // least one byte.
                    EnumWebSocketOpCode opCode = EnumWebSocketOpCode.OpCodeForRetry;
                    bool isFinClear = false;

                    // Skips bytes until one forms a valid first header byte, waiting 10 ms before
                    // each byte; a non-final control frame is skipped here like noise.
                    while (!cancellationToken.IsCancellationRequested && !IsValidOpCode(opCode, isFinClear))
                    {
                        // if we're getting bad data when reading the WebSocket, we should stop trying to read 
                        // from the WebSocket for a bit to let things clear. We don't want to get caught in a loop
                        // that is doing binary operations as fast as the processor can handle it since a problem
                        // with the client could cause this and we'd waste our processor time.
                        cancellationToken.WaitHandle.WaitOne(10);

                        // Read byte 1; the end of the stream ends the socket.
                        int read = ReadStreamWithRetries(stream);
                        // ReadStreamWithRetries gives -1 at end of stream; the exception lands in
                        // the IOException handler, which closes the socket.
                        if (read < 0)
                        {
                            throw new IOException("WebSocket stream ended.");
                        }
                        byte byte1 = (byte)read;

                        // Bits 0 thru 3 op code
                        opCode = (EnumWebSocketOpCode)(byte1 & 0x0F);

                        // Is a final message
                        isFinClear = (byte1 & 0x80) != 0;
                    }

                    // Read byte 2
                    byte byte2 = (byte)ReadStreamWithRetries(stream);

                    // all strings must be masked and we'll disconnect if we receive one that's not
                    if ((byte2 & 0x80) != 0)
                    {
                        // Bits 1 thru 7
                        ulong payloadLength = GetPayloadLength(byte2, stream);

                        // read masking key
                        stream.ReadExactly(maskKeyBuffer, 0, MASK_KEY_LEN);

                        // read payload
                        byte[] data = ReadPayload(stream, payloadLength);

                        // The mask bit is set and the payload has already been read and unmasked,
                        // so each case handles a complete frame.
                        switch (opCode)
                        {
                            case EnumWebSocketOpCode.OpCodePongFrame:
                                {
                                    break;
                                }

                            // Only changes the state; the close reply is sent after the outer loop
                            // exits.
                            case EnumWebSocketOpCode.OpCodeConnectionClose:
                                {
                                    state = EnumState.CLOSED;
                                    break;
                                }

                            // A binary start frame is accepted only between messages; arriving
                            // mid-message ends the connection.
                            case EnumWebSocketOpCode.OpCodeBinaryFrame:
                                {
                                    if (state == EnumState.WAITING_FOR_START_OR_COMPLETE_MESSAGE)
                                    {
                                        messageType = EnumMessageType.BINARY;
                                        // A new array for each message, so bytes from an earlier
                                        // binary message are never carried over.
                                        messageReceived = new byte[0];
                                        messageReceived = messageReceived.Concat(data).ToArray();
                                        state = EnumState.WAITING_FOR_CONTINUE_OR_LAST_MESSAGE;

                                        // An unfragmented binary frame is raised at once and the
                                        // state goes back to waiting for a start frame.
                                        if (isFinClear)
                                        {
                                            webSocketManager.OnRaiseWebSocketEvent(new WebSocketEventArgs(EnumWsMessageType.RecvBytes, Url, Protocol, Id, null, messageReceived));
                                            state = EnumState.WAITING_FOR_START_OR_COMPLETE_MESSAGE;
                                        }
                                    }
                                    else
                                    {
                                        // odd time to receive a packet from
                                        state = EnumState.CLOSED;
                                    }

                                    break;
                                }

                            // A continuation is accepted only after a non-final text or binary
                            // frame, and messageType chooses how it is joined.
                            case EnumWebSocketOpCode.OpCodeContinueFrame:
                                {
                                    if (state == EnumState.WAITING_FOR_CONTINUE_OR_LAST_MESSAGE)
                                    {
                                        if (messageType == EnumMessageType.BINARY)
                                        {
                                            messageReceived = messageReceived.Concat(data).ToArray();

                                            if (isFinClear)
                                            {
                                                webSocketManager.OnRaiseWebSocketEvent(new WebSocketEventArgs(EnumWsMessageType.RecvBytes, Url, Protocol, Id, null, messageReceived));
                                                state = EnumState.WAITING_FOR_START_OR_COMPLETE_MESSAGE;
                                            }
                                        }
                                        else
                                        {
                                            // Each fragment is decoded by itself before being
                                            // joined, so a multi-byte UTF-8 character split across
                                            // two fragments will not decode as one character.
                                            string message = Encoding.UTF8.GetString(data, 0, data.Length);
                                            messageCollected += message;

                                            if (isFinClear)
                                            {
                                                // ExternalMessage sends the ack reply before this
                                                // check, and internal acks are dropped instead of
                                                // raised; the state is reset either way.
                                                if (ExternalMessage(messageCollected))
                                                {
                                                    webSocketManager.OnRaiseWebSocketEvent(new WebSocketEventArgs(EnumWsMessageType.RecvMessage, Url, Protocol, Id, messageCollected, null));
                                                }

                                                state = EnumState.WAITING_FOR_START_OR_COMPLETE_MESSAGE;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // odd time to receive a packet from
                                        state = EnumState.CLOSED;
                                    }

                                    break;
                                }

                            // The pong echoes the ping's unmasked payload unchanged.
                            case EnumWebSocketOpCode.OpCodePingFrame:
                                {
                                    SendToClient(EnumWebSocketOpCode.OpCodePongFrame, data, true, writeStream);
                                    break;
                                }

                            // Text frames follow the same start rules as binary frames, but only a
                            // fragmented text message is buffered in messageCollected.
                            case EnumWebSocketOpCode.OpCodeTextFrame:
                                {
                                    if (state == EnumState.WAITING_FOR_START_OR_COMPLETE_MESSAGE)
                                    {
                                        messageType = EnumMessageType.TEXT;
                                        string message = Encoding.UTF8.GetString(data, 0, data.Length);

                                        // A final frame is the whole message and goes through the
                                        // ack filter at once.
                                        if (isFinClear)
                                        {
                                            if (ExternalMessage(message))
                                            {
                                                webSocketManager.OnRaiseWebSocketEvent(new WebSocketEventArgs(EnumWsMessageType.RecvMessage, Url, Protocol, Id, message, null));
                                            }

                                            state = EnumState.WAITING_FOR_START_OR_COMPLETE_MESSAGE;
                                        }
                                        else
                                        {
                                            // Starts the buffer over from this first fragment,
                                            // dropping any text left from earlier.
                                            messageCollected = message;
                                            state = EnumState.WAITING_FOR_CONTINUE_OR_LAST_MESSAGE;
                                        }
                                    }
                                    else
                                    {
                                        // odd time to receive a packet from
                                        state = EnumState.CLOSED;
                                    }

                                    break;
                                }

                            // Unknown opcodes cannot arrive here past IsValidOpCode, but any other
                            // case ends the connection.
                            default:
                                {
                                    state = EnumState.CLOSED;
                                    break;
                                }
                        }
                    }
                    else
                    {
                        // Client frames must be masked under RFC 6455, so an unmasked frame closes
                        // the connection.
                        state = EnumState.CLOSED;
                    }
                }
                catch (IOException e)
                {
                    // Read failures after retries and end of stream both end the loop here.
                    Logger.Instance.LogException(e);
                    state = EnumState.CLOSED;
                }
            }

            // Sent whether the loop ended by cancellation, a close frame or an error; a null
            // payload gives a zero-length close frame.
            SendToClient(EnumWebSocketOpCode.OpCodeConnectionClose, null, true, writeStream);
        }

        /// <summary>
        /// Returns false for an incoming internal ack and true for any other text, which it first
        /// acks back to the client.
        /// </summary>
        private bool ExternalMessage(string message)
        {
            bool returned = true;
            // The space-stripped prefix test runs first, so JSON is parsed only for text that
            // already looks like an ack. An ack produced below, once its spaces are removed,
            // starts with ACK_KEY, so an echoed ack is filtered too.
            if (message.Replace(" ", "").StartsWith(ACK_KEY)
                && JsonConvert.DeserializeObject<Dictionary<string, object>>(message)["cmd"].Equals(ACK))
            {
                returned = false;
            }

            if (returned)
            {
                int hash = ComputeTypeScriptHashCode(message);
                // The hash is written as a quoted string, e.g. {"cmd": "internal_ack", "hash":
                // "123"} with spaces around the pairs.
                string hashSegment = string.Format(" \"cmd\": \"internal_ack\", \"hash\": \"{0}\" ", hash);
                string response = "{" + hashSegment + "}";
                byte[] responseSend = Encoding.UTF8.GetBytes(response);
                SendToClient(EnumWebSocketOpCode.OpCodeTextFrame, responseSend, true, writeStream);
            }

            return returned;
        }

        /// <summary>
        /// Unmasks the payload byte by byte, so an end of stream partway through the payload throws
        /// instead of returning short data.
        /// </summary>
        private byte[] ReadPayload(Stream stream, ulong payloadLength)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                for (ulong x = 0; x < payloadLength; x++)
                {
                    int payload = ReadStreamWithRetries(stream);
                    if (payload < 0)
                    {
                        throw new IOException("WebSocket stream ended before the payload was complete.");
                    }

                    // The mask byte cycles with the index: payload byte 5 is XORed with mask byte
                    // 5 % 4 = 1.
                    buffer.WriteByte((byte)(payload ^ maskKeyBuffer[x % MASK_KEY_LEN]));
                }

                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Decodes the 7-bit length field and any extended length that follows it, reading those
        /// extra bytes from the stream.
        /// </summary>
        private ulong GetPayloadLength(byte byte2, Stream stream)
        {
            ulong returned = 0;

            try
            {
                // Values 0 to 125 are the length itself, while 126 and 127 signal a 2-byte or
                // 8-byte big-endian length.
                returned = (ulong)(byte2 & 0x7F);

                if (returned == 126)
                {
                    byte[] buffer = new byte[2];
                    stream.ReadExactly(buffer, 0, 2);
                    // Wire bytes are big-endian, so they are reversed for BitConverter on a
                    // little-endian host: bytes 0x01 0x2C give 300.
                    Array.Reverse(buffer);
                    returned = BitConverter.ToUInt16(buffer, 0);
                }
                else if (returned == 127)
                {
                    byte[] buffer = new byte[8];
                    stream.ReadExactly(buffer, 0, 8);
                    Array.Reverse(buffer);
                    // Caps the 64-bit length at 0x80000000 bytes, so an oversized length can read
                    // no more than that.
                    returned = Math.Min(BitConverter.ToUInt64(buffer, 0), 0x80000000);
                }
            }
            catch (Exception e)
            {
                // After logging, the value decoded so far is returned, which for an extended
                // length is still 126 or 127.
                Logger.Instance.LogException(e);
            }

            return returned;
        }

        private void SendToClient(EnumWebSocketOpCode opcode, byte[] payload, bool isLastFrame, Stream stream)
        {
            // Held for the whole frame, so a pong or ack from the reader cannot split a frame that
            // another thread is sending.
            lock (sendLock)
            {
                try
                {
                    // Write byte 1
                    byte byte1 = (byte)((byte)opcode | (isLastFrame ? 0x80 : 0x00));
                    // Sets FIN in the high bit, and a null payload is treated as length 0.
                    int payloadLength = payload != null ? payload.Length : 0;

                    WriteStreamWithRetries(stream, byte1);

                    // Write byte 2
                    if (payloadLength < 126)
                    {
                        // Lengths under 126 fit in the second byte; server frames are never
                        // masked, so the mask bit stays clear.
                        WriteStreamWithRetries(stream, (byte)payloadLength);
                    }
                    else if (payloadLength <= ushort.MaxValue)
                    {
                        WriteStreamWithRetries(stream, (byte)126);

                        // Write extended payload length
                        byte[] extendedLength = BitConverter.GetBytes((ushort)payloadLength);
                        // BitConverter gives host byte order, and reversing it gives the
                        // big-endian order frames need on a little-endian host; a 300-byte payload
                        // is sent as 126, 0x01, 0x2C.
                        Array.Reverse(extendedLength);

                        WriteStreamWithRetries(stream, extendedLength, extendedLength.Length);
                    }
                    else
                    {
                        WriteStreamWithRetries(stream, (byte)127);

                        // Write extended payload length
                        byte[] extendedLength = BitConverter.GetBytes((ulong)payloadLength);
                        Array.Reverse(extendedLength);

                        WriteStreamWithRetries(stream, extendedLength, extendedLength.Length);
                    }

                    // Write payload
                    if (payloadLength > 0)
                    {
                        // The header has already gone out, so a failure here leaves a partial
                        // frame on the stream.
                        WriteStreamWithRetries(stream, payload, payloadLength);
                    }
                }
                catch (IOException e)
                {
                    // Write failures are only logged, so callers such as Send cannot see them.
                    Logger.Instance.LogException(e);
                }
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="stream" > </param>
        /// <returns > </returns>
        private int ReadStreamWithRetries(Stream stream)
        {
            int retries = 0;
            int aByte = -1;

            // Breaks out on the first read that does not throw, so -1 from end of stream comes
            // back at once and is not retried.
            for (retries = 0; retries < RETRIES_MAX; retries++)
            {
                try
                {
                    aByte = stream.ReadByte();
                }
                catch (IOException)
                {
                    // Only the last failed attempt throws; earlier IOExceptions are dropped
                    // without logging.
                    if (retries == RETRIES_MAX - 1)
                    {
                        throw new IOException("Retries on read WebSocket failed.");
                    }

                    continue;
                }

                break;
            }

            // Returns a byte value 0 to 255, or -1 if the stream ended.
            return aByte;
        }

        private void WriteStreamWithRetries(Stream stream, byte[] payload, int payloadLength)
        {
            int retries = 0;

            for (retries = 0; retries < RETRIES_MAX; retries++)
            {
                try
                {
                    // A retry writes the whole array again from offset 0, since no count of bytes
                    // already written is kept.
                    stream.Write(payload, 0, payloadLength);
                }
                catch (IOException e)
                {
                    Logger.Instance.LogException(e);
                    if (retries == RETRIES_MAX - 1)
                    {
                        throw new IOException("Retries on write WebSocket failed.");
                    }

                    continue;
                }

                break;
            }
        }

        private void WriteStreamWithRetries(Stream stream, byte payload)
        {
            int retries = 0;

            for (retries = 0; retries < RETRIES_MAX; retries++)
            {
                try
                {
                    // Same retry rule as the array version: each failure is logged, and the third
                    // one throws.
                    stream.WriteByte(payload);
                }
                catch (IOException e)
                {
                    Logger.Instance.LogException(e);
                    if (retries == RETRIES_MAX - 1)
                    {
                        throw new IOException("Retries on write WebSocket failed.");
                    }

                    continue;
                }

                break;
            }
        }
    }
}
