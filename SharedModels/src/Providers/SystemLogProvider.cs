using SharedModels.Enums;
using SharedModels.Interfaces;
using System.Diagnostics;

namespace SharedModels.Providers
{
    /// <summary>
    /// Writes entries to the system event log under the source given at construction.
    /// </summary>
    public class SystemLogProvider : IEventLogProvider
    {
        private const string LogName = "Application";
        private readonly string _eventSource;

        public SystemLogProvider(string eventSource)
        {
            _eventSource = eventSource;
        }

        public void WriteLog(string message, int logLevel, string eventSource = null, string requestID = null, string identityValue = null)
        {
            try
            {
                WriteEntry(string.IsNullOrWhiteSpace(_eventSource) ? eventSource : _eventSource,
                    $"Source = {eventSource} | RequestID = {requestID} | IdentityValue = {identityValue} | {message}", logLevel);
            }
            catch
            {
                // The event log is the last resort: a host without one (PowerShell 7 on Linux)
                // loses the entry rather than failing the caller.
            }
        }

        private static void WriteEntry(string source, string text, int logLevel)
        {
            source = string.IsNullOrWhiteSpace(source) ? LogName : source;
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, LogName);
            }

            var type = logLevel >= (int)LogLevel.Error ? EventLogEntryType.Error
                : logLevel == (int)LogLevel.Warning ? EventLogEntryType.Warning
                : EventLogEntryType.Information;
            EventLog.WriteEntry(source, text, type);
        }

        public void Dispose()
        {
        }
    }
}
