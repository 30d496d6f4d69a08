/*
 * Extends StreamWriter with string Write and WriteLine overloads that pass the text on as a char
 * array. Variants with a flush flag push the text to the underlying stream at once. The
 * asynchronous forms await the char-array write.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace com.ixberel.portable.application.framework
{
    public class ImprovedStreamWriter : StreamWriter
    {
        public ImprovedStreamWriter(Stream stream) : base(stream)
        {
        }

        public ImprovedStreamWriter(Stream stream, Encoding encoding) : base(stream, encoding)
        {
        }

        public ImprovedStreamWriter(Stream stream, Encoding encoding, int bufferSize) : base(stream, encoding, bufferSize)
        {
        }

        public ImprovedStreamWriter(Stream stream, Encoding encoding, int bufferSize, bool leaveOpen) : base(stream, encoding, bufferSize, leaveOpen)
        {
        }

        /// <summary>
        /// A null value throws NullReferenceException at ToCharArray, before anything is written.
        /// </summary>
        public void Write(string value)
        {
            Write(value.ToCharArray());
        }

        /// <summary>
        /// With flushAtfter true the text goes to the stream at once, not when the buffer fills.
        /// </summary>
        public void Write(string value, bool flushAtfter)
        {
            Write(value);
            if (flushAtfter)
            {
                Flush();
            }
        }

        public void WriteLine(string value)
        {
            WriteLine(value.ToCharArray());
        }

        /// <summary>
        /// Same as the Write variant: with flushAtfter true, the line and its terminator reach the
        /// stream before the method returns.
        /// </summary>
        public void WriteLine(string value, bool flushAtfter)
        {
            WriteLine(value);
            if (flushAtfter)
            {
                Flush();
            }
        }

        /// <summary>
        /// This variant has no flush option, so the text may stay buffered until a later flush or
        /// until the buffer fills.
        /// </summary>
        public async Task WriteAsync(string value)
        {
            await WriteAsync(value.ToCharArray());
        }

        /// <summary>
        /// The flush runs only after the asynchronous write finishes.
        /// </summary>
        public async Task WriteLineAsync(string value, bool flushAtfter)
        {
            await WriteLineAsync(value.ToCharArray());
            if (flushAtfter)
            {
                // Flush here is the synchronous call and blocks until the buffered text is
                // written.
                Flush();
            }
        }
    }
}
