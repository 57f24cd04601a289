using IPCommunicator.Models;
using System;
using System.Threading.Tasks;

namespace IPCommunicator.Interfaces
{
    public interface IPipesClient
    {
        /// <summary>
        /// Sends the message to the runner serving pipeName and returns its answer, or null when
        /// there is none within timeout.
        /// </summary>
        Task<MessageInfo> RequestProcessing(MessageInfo message, TimeSpan timeout, string pipeName);
    }
}
