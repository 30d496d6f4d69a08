/*
 * Carries one WebSocket event: the message kind, the socket URL, the protocol and an id. It also
 * has TextData or BinaryData, each of which is null unless passed, so an event built without a
 * payload carries neither.
 */
using System;

namespace com.ixberel.portable.application.framework
{
    public class WebSocketEventArgs : EventArgs
    {
        public WebSocketEventArgs(
            EnumWsMessageType messageType,
            string webSocketUrl,
            string protocol,
            string id,
            string textData = null,
            byte[] binaryData = null)
        {
            MessageType = messageType;
            WebSocketUrl = webSocketUrl;
            Protocol = protocol;
            Id = id;
            TextData = textData;
            BinaryData = binaryData;
        }

        public EnumWsMessageType MessageType { get; }

        public string Id { get; }

        public string WebSocketUrl { get; }

        public string Protocol { get; }

        public string TextData { get; }

        public byte[] BinaryData { get; }
    }
}
