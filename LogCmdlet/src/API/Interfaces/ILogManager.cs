/*
 * Logging contract with a settable minimum level and three writers: the database log, the system
 * event log, or both. It extends IDisposable, and the implementations here release their providers
 * on Dispose.
 */
using System;

namespace LogCmdlet.API.Interfaces
{
    public interface ILogManager : IDisposable
    {
        void SetLogLevel(int newLevel);
        int GetLogLevel();
        void WriteDBLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null);
        void WriteSystemEventLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null);
        void WriteToAllLogs(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null);
    }
}
