/*
 * Disposable log sink taking a message, a level and optional request context.
 */
using System;

namespace SharedModels.Interfaces
{
    public interface IEventLogProvider : IDisposable
    {
        void WriteLog(string message, int logLevel, string eventSource = null, string requestID = null, string identityValue = null);
    }
}
