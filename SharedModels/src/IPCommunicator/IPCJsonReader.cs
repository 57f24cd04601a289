/*
 * Sends and reads typed values on a stream as JSON text, leaving the length framing to the string
 * reader.
 */
using IPCommunicator.Interfaces;
using Newtonsoft.Json;
using System.IO;

namespace IPCommunicator
{
    public class IPCJsonReader : IIPCJsonReader
    {
        private readonly IIPCStringReader _stringReader;

        public IPCJsonReader(IIPCStringReader stringReader)
        {
            _stringReader = stringReader;
        }

        public T Read<T>(Stream stream)
        {
            // A frame holding the text null deserializes to default(T) rather than throwing.
            return JsonConvert.DeserializeObject<T>(_stringReader.Read(stream));
        }

        public void Write<T>(Stream stream, T value)
        {
            _stringReader.Write(stream, JsonConvert.SerializeObject(value));
        }
    }
}
