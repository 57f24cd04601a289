/*
 * Logging contract that writes a message with a level and optional context identifiers, is
 * disposable, and raises events for errors and debug messages.
 */
using System;

namespace SharedModels.Interfaces
{
    public interface ILogProvider : IDisposable
    {
        void WriteLog(string message, int logLevel, string eventSource = null, string RequestID = null, string identityValue = null);

        event EventHandler<Exception> OnError;

        event EventHandler<string> OnDebugMessage;
    }
}
