/*
 * Reads and writes one length-prefixed UTF-16 string in a memory-mapped view, and the first two
 * bytes double as the slot state. A length of zero means the slot is empty. Writers check
 * DoesStreamContainData before WriteString, and readers call ReadString, then ClearStream to free
 * the slot.
 */
using System.IO.MemoryMappedFiles;
using System.Text;
using System;

namespace ProcessCommunication
{
    public class StreamString
    {
        private readonly MemoryMappedViewStream ioStream;
        private readonly UnicodeEncoding streamEncoding;
        // 65,536 = 2^16 is the max number we can have with 2 bytes


        public StreamString(MemoryMappedViewStream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        public string ReadString()
        {
            // The length is stored high byte first, so bytes 1 and 44 give 1*256+44 = 300 bytes,
            // which decode to 150 UTF-16 code units.
            int len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            var inBuffer = new byte[len];
            ioStream.Read(inBuffer, 0, len);

            return streamEncoding.GetString(inBuffer);
        }

        public void BeginRead(Action<string> onComplete)
        {
            int len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            var inBuffer = new byte[len];
            ioStream.BeginRead(inBuffer, 0, len, asyncResult => {
                ioStream.EndRead(asyncResult);
                string result = streamEncoding.GetString(inBuffer);
                onComplete(result);
            }, null);
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Payloads over 65535 bytes are cut to that length, while the return value still
            // counts the full encoded length plus the two prefix bytes.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return outBuffer.Length + 2;
        }

        public bool DoesStreamContainData()
        {
            // Checks only the prefix and rewinds to zero. An encoded empty string, whose prefix is
            // 0, is therefore also reported as no data.
            ioStream.Position = 0;
            var startByte = ioStream.ReadByte() * 256 + ioStream.ReadByte();
            ioStream.Position = 0;
            return startByte > 0;
        }
        public void ClearStream()
        {
            ioStream.Position = 0;
            ioStream.WriteByte(0);
            ioStream.WriteByte(0);
            ioStream.Position = 0;
            ioStream.Flush();
        }
    }
}
