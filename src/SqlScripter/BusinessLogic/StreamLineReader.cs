using System;
using System.IO;
using System.Text;

namespace SqlScripter.BusinessLogic
{
    /// <summary>
    /// Reads UTF-8 lines from a stream and keeps the exact byte offset just past what it has
    /// returned, which a StreamReader cannot give because it reads ahead.
    /// </summary>
    public class StreamLineReader : IDisposable
    {
        private readonly Stream stream;
        private readonly byte[] buffer = new byte[65536];
        private int bufferStart;
        private int bufferEnd;
        private readonly MemoryStream line = new MemoryStream();

        public StreamLineReader(Stream stream)
        {
            this.stream = stream;
            this.CurrentPosition = stream.Position;
        }

        public long CurrentPosition { get; private set; }

        /// <summary>
        /// The next line without its "\r\n" or "\n", or null at the end of the stream.
        /// </summary>
        public string ReadLine()
        {
            this.line.SetLength(0);
            while (true)
            {
                if (this.bufferStart == this.bufferEnd)
                {
                    this.bufferStart = 0;
                    this.bufferEnd = this.stream.Read(this.buffer, 0, this.buffer.Length);
                    if (this.bufferEnd == 0)
                        return this.line.Length == 0 ? null : Decode(this.line);
                }

                int newLine = Array.IndexOf(this.buffer, (byte)'\n', this.bufferStart, this.bufferEnd - this.bufferStart);
                int end = newLine == -1 ? this.bufferEnd : newLine + 1;
                this.line.Write(this.buffer, this.bufferStart, end - this.bufferStart);
                this.CurrentPosition += end - this.bufferStart;
                this.bufferStart = end;
                if (newLine != -1)
                    return Decode(this.line);
            }
        }

        private static string Decode(MemoryStream line)
        {
            byte[] bytes = line.GetBuffer();
            int length = (int)line.Length;
            if (length > 0 && bytes[length - 1] == '\n')
            {
                length--;
                if (length > 0 && bytes[length - 1] == '\r')
                    length--;
            }
            return Encoding.UTF8.GetString(bytes, 0, length);
        }

        public void Dispose()
        {
            this.stream.Dispose();
        }
    }
}
