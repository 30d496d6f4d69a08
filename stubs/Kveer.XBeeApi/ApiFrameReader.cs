// Replacement for the XBee library: the API frame format (start 0x7E, 16-bit length, frame data,
// checksum 0xFF minus the low byte of the data's sum; in escaped mode 0x7E, 0x7D, 0x11 and 0x13
// after the start byte travel as 0x7D and the byte XOR 0x20).
using System.Collections.Generic;
using System.Linq;

namespace Kveer.XBeeApi
{
    public class ApiFrameReader
    {
        private const byte START = 0x7E;
        private const byte ESCAPE = 0x7D;

        private readonly bool escaped;
        private readonly List<byte> frame = new List<byte>();
        private bool inFrame;
        private bool escapeNext;
        private int length = -1;

        public ApiFrameReader(bool escaped)
        {
            this.escaped = escaped;
        }

        public byte[] Encode(byte[] frameData)
        {
            var body = new List<byte> { (byte)(frameData.Length >> 8), (byte)frameData.Length };
            body.AddRange(frameData);
            body.Add((byte)(0xFF - frameData.Sum(b => b)));
            var encoded = new List<byte> { START };
            foreach (var b in body)
            {
                if (escaped && (b == START || b == ESCAPE || b == 0x11 || b == 0x13))
                {
                    encoded.Add(ESCAPE);
                    encoded.Add((byte)(b ^ 0x20));
                }
                else
                {
                    encoded.Add(b);
                }
            }
            return encoded.ToArray();
        }

        /// <summary>
        /// Feeds received bytes and returns the frames they complete; a frame with a bad checksum is
        /// dropped.
        /// </summary>
        public IEnumerable<byte[]> Read(byte[] buffer, int count)
        {
            var frames = new List<byte[]>();
            for (var i = 0; i < count; i++)
            {
                var b = buffer[i];
                if (b == START)
                {
                    frame.Clear();
                    inFrame = true;
                    escapeNext = false;
                    length = -1;
                    continue;
                }
                if (!inFrame) continue;
                if (escaped && b == ESCAPE)
                {
                    escapeNext = true;
                    continue;
                }
                if (escapeNext)
                {
                    b ^= 0x20;
                    escapeNext = false;
                }
                frame.Add(b);
                if (length < 0 && frame.Count == 2)
                {
                    length = (frame[0] << 8) | frame[1];
                }
                else if (length >= 0 && frame.Count == length + 3)
                {
                    var data = frame.Skip(2).Take(length).ToArray();
                    if ((byte)(data.Sum(x => x) + frame[frame.Count - 1]) == 0xFF) frames.Add(data);
                    inFrame = false;
                }
            }
            return frames;
        }
    }
}
