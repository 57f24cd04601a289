/*
 * Frames UTF-8 text on a stream with a 4-byte length prefix and reads such frames back whole.
 */
using IPCommunicator.Interfaces;
using System;
using System.IO;
using System.Text;

namespace IPCommunicator
{
    public class IPCStringReader : IIPCStringReader
    {
        public string Read(Stream stream)
        {
            // BitConverter uses the machine's byte order, so both ends must share it: "héllo" is 6
            // UTF-8 bytes, sent as the length 6 and then those bytes.
            var length = BitConverter.ToInt32(ReadExactly(stream, sizeof(int)), 0);
            return Encoding.UTF8.GetString(ReadExactly(stream, length));
        }

        public void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(BitConverter.GetBytes(bytes.Length), 0, sizeof(int));
            stream.Write(bytes, 0, bytes.Length);
            // Flushing sends the frame at once, so the reading side isn't left waiting on buffered
            // bytes.
            stream.Flush();
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            // Read may return fewer bytes than asked for, so the loop goes on until count bytes
            // have arrived; a length of 0 skips the loop and yields an empty string.
            for (int read = 0, got; read < count; read += got)
            {
                got = stream.Read(buffer, read, count - read);
                if (got == 0)
                {
                    throw new EndOfStreamException("The pipe closed before the whole message came");
                }
            }

            return buffer;
        }
    }
}
