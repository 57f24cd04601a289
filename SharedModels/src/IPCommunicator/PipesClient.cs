/*
 * Sends one MessageInfo to a pipe server on the local machine and returns its reply, or null if no
 * answer comes within the timeout. Connect, write and read run together as one task raced against
 * a delay of the same length, so the whole exchange is bounded, not only the connect.
 */
using IPCommunicator.Interfaces;
using IPCommunicator.Models;
using System;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace IPCommunicator
{
    public class PipesClient : IPipesClient
    {
        private readonly IIPCJsonReader _jsonReader;

        public PipesClient(IIPCJsonReader jsonReader)
        {
            _jsonReader = jsonReader;
        }

        public async Task<MessageInfo> RequestProcessing(MessageInfo message, TimeSpan timeout, string pipeName)
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            var exchange = Task.Run(() =>
            {
                // The runner is started just before this call, so the pipe may not exist yet.
                pipe.Connect((int)timeout.TotalMilliseconds);
                _jsonReader.Write(pipe, message);
                return _jsonReader.Read<MessageInfo>(pipe);
            });

            if (await Task.WhenAny(exchange, Task.Delay(timeout)) != exchange)
            {
                // Returning disposes the pipe under the still running exchange; this continuation
                // observes the exception that follows.
                _ = exchange.ContinueWith(t => t.Exception);
                return null;
            }

            try
            {
                return await exchange;
            }
            catch (TimeoutException)
            {
                // No runner opened the pipe in time.
                return null;
            }
        }
    }
}
