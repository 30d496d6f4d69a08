/*
 * Extends StreamReader with a line reader that reads raw bytes from BaseStream one at a time. It
 * stops on a newline, on cancellation or after a timeout, instead of waiting indefinitely for a
 * line ending. The constructors only pass their arguments to StreamReader. The line reader
 * bypasses the base reader's decoding and buffer, so each byte becomes one char.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace com.ixberel.portable.application.framework
{
    public class ImprovedStreamReader : StreamReader
    {
        private const char NEW_LINE = '\n';

        private const char RETURN = '\r';

        private const int END_OF_STREAM = -1;

        /// <summary>
        /// Limit in seconds on waiting at the end of the stream, measured by the check inside
        /// ReadLineWithCancellation.
        /// </summary>
        private const int TCP_PARSER_TIMEOUT_SECONDS = 5;

        public ImprovedStreamReader(Stream stream)
            : base(stream)
        {
        }

        public ImprovedStreamReader(Stream stream, bool detectEncodingFromByteOrderMarks)
            : base(stream, detectEncodingFromByteOrderMarks)
        {
        }

        public ImprovedStreamReader(Stream stream, Encoding encoding)
            : base(stream, encoding)
        {
        }

        public ImprovedStreamReader(Stream stream, Encoding encoding, bool detectEncodingFromByteOrderMarks)
            : base(stream, encoding, detectEncodingFromByteOrderMarks)
        {
        }

        public ImprovedStreamReader(Stream stream, Encoding encoding, bool detectEncodingFromByteOrderMarks, int bufferSize)
            : base(stream, encoding, detectEncodingFromByteOrderMarks, bufferSize)
        {
        }

        public ImprovedStreamReader(Stream stream, Encoding encoding, bool detectEncodingFromByteOrderMarks, int bufferSize,
                                    bool leaveOpen)
            : base(stream, encoding, detectEncodingFromByteOrderMarks, bufferSize, leaveOpen)
        {
        }


        /// <summary>
        /// Returns the text before '\n', so the bytes "GET /\r\n" give "GET /". A null or
        /// unreadable stream gives an empty string. On timeout or cancellation, whatever was read
        /// so far is returned, so a partial line looks the same to the caller as a full one.
        /// </summary>
        public string ReadLineWithCancellation(CancellationToken cancellationToken)
        {
            if (BaseStream == null || !BaseStream.CanRead)
            {
                return string.Empty;
            }

            var readLine = string.Empty;
            var startTime = DateTime.UtcNow;
            var lastByteTime = startTime;
            var haveResponse = false;
            while (!haveResponse)
            {
                try
                {
                    // A return of -1 (END_OF_STREAM) is treated as "no byte yet" and retried until
                    // cancellation or the timeout, not as the end of the line.
                    var nextChar = BaseStream.ReadByte();
                    if (nextChar == NEW_LINE) // new line
                    {
                        break;
                    }
                    if (nextChar == RETURN) // carriage return
                    {
                        // A '\r' is dropped wherever it occurs, not only before '\n', so "a\rb\n"
                        // gives "ab".
                        continue;
                    }
                    if (nextChar == END_OF_STREAM)
                    {
                        // Cancellation is checked only when no byte is available. While bytes keep
                        // arriving, a cancelled token does not stop the loop.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }
                        // TimeSpan.Seconds is only the seconds part of the span, not the total, so
                        // this check can miss a wait of a minute or more. While nothing but whitespace
                        // has been read it counts from the start; after that, from the last byte read.
                        var waitingSince = string.IsNullOrEmpty(readLine.Trim()) ? startTime : lastByteTime;
                        if ((DateTime.UtcNow - waitingSince).Seconds >= TCP_PARSER_TIMEOUT_SECONDS) // we are stuck at the beginning, or the peer stopped mid-line - bail out
                        {
                            break;
                        }
                        Task.Delay(10, cancellationToken);
                        continue;
                    }

                    // Each byte becomes the char with the same value, so 0xE9 gives 'é'. A
                    // multi-byte UTF-8 sequence turns into several chars.
                    readLine += Convert.ToChar(nextChar).ToString();
                    lastByteTime = DateTime.UtcNow;
                }
                catch (Exception)
                {
                    // Any exception ends the loop with an empty result and discards the partial
                    // line. This is the only place haveResponse is set.
                    haveResponse = true;
                    readLine = string.Empty;
                }
            }

            return readLine;
        }
    }
}
