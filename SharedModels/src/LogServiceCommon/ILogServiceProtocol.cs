using System;

namespace LogServiceCommon
{
    /// <summary>
    /// The contract of the logging service at net.pipe://localhost/{ConnectorName}/logservice.
    /// </summary>
    public interface ILogServiceProtocol
    {
        void WriteLog(string message, int logLevel, DateTimeOffset time, string eventSource, string requestID, string identityValue);
    }
}
