using System.IO;

namespace IPCommunicator.Interfaces
{
    /// <summary>
    /// One message on the pipe: its UTF-8 length as 4 bytes, then the UTF-8 text.
    /// </summary>
    public interface IIPCStringReader
    {
        string Read(Stream stream);
        void Write(Stream stream, string text);
    }
}
