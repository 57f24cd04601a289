/*
 * Wraps a LogManager that writes to a named-pipe log service and to a system event log, building
 * it from the process-wide settings in LogHelper. The constructor throws at once if the loaded
 * config or the database path resolver is missing, or if the resolved path is blank. After
 * construction, every call is forwarded unchanged to the inner manager. Dispose releases the inner
 * manager and nulls it, so any later call other than Dispose throws a NullReferenceException.
 */
using LogCmdlet.API.Interfaces;
using LogCmdlet.Helpers;
using SharedModels;
using SharedModels.Interfaces;
using SharedModels.Providers;
using System;

namespace LogCmdlet.API
{
    public class CmdLetLogManager : ILogManager
    {
        private LogManager _logManager;
        public CmdLetLogManager(string eventSource)
        {
            ConfigInstance config = LogHelper.Config ?? throw new Exception("LogHelper.Config is NULL");
            // The path is only validated here and is not passed on; the database provider is
            // addressed by the config's connector name instead.
            if (string.IsNullOrWhiteSpace((LogHelper.DBPathResolver ?? throw new Exception("LogHelper.DBPathResolver is NULL")).Path))
            {
                throw new Exception("dbPathResolver.Path is NULL");
            }

            ILogProvider dataBaseLogProvider = new ServiceLogProvider(config.ConnectorName);
            SystemLogProvider eventLogProvider = new SystemLogProvider(eventSource);
            // The config's LogLevel becomes the minimum level, so the inner manager drops any
            // entry below it.
            _logManager = new LogManager(config.LogLevel, eventLogProvider, dataBaseLogProvider);
        }
        public void Dispose()
        {
            _logManager?.Dispose();
            _logManager = null;
        }
        public int GetLogLevel()
        {
            return _logManager.GetLogLevel();
        }
        public void SetLogLevel(int newLevel)
        {
            _logManager.SetLogLevel(newLevel);
        }
        public void WriteDBLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            _logManager.WriteDBLog(logLevel, message, eventSource, requestID, identityValue);
        }
        public void WriteSystemEventLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            _logManager.WriteSystemEventLog(logLevel, message, eventSource, requestID, identityValue);
        }
        public void WriteToAllLogs(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            _logManager.WriteToAllLogs(logLevel, message, eventSource, requestID, identityValue);
        }
    }
}
