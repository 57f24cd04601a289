/*
 * Typed values read from and written to a stream as JSON messages.
 */
using System.IO;

namespace IPCommunicator.Interfaces
{
    public interface IIPCJsonReader
    {
        T Read<T>(Stream stream);
        void Write<T>(Stream stream, T value);
    }
}
