/*
 * Routes messages to two providers, a database-log provider and a system event log provider, and
 * drops any message below the minimum level or with blank text. Provider errors and debug messages
 * are forwarded to the system event log at Critical and Warning, so the same minimum level filters
 * them. When no event source is given, the name of the method that called the public write method
 * is used. The manager owns both providers: Dispose unhooks its handlers and disposes them.
 */
using SharedModels.Interfaces;
using LogCmdlet.API.Interfaces;
using LogCmdlet.Helpers;
using System;
using SharedModels.Helpers;

namespace LogCmdlet.API
{
    public sealed class LogManager : ILogManager
    {
        /// <summary>
        /// Defaults to 0, the Info value, so with the two-argument constructor every level from 0
        /// upward is written.
        /// </summary>
        private int _minimalLogLevelID = 0;
        /// <summary>
        /// Used for database entries whose caller passes a blank request ID; the system event log
        /// write does not apply it.
        /// </summary>
        private readonly string _requestID;
        private ILogProvider _dbProvider;
        private IEventLogProvider _eventLogProvider;
        /// <summary>
        /// Subscribes to the database provider's events, so a null logProvider throws here.
        /// </summary>
        public LogManager(IEventLogProvider eventLogProvider,ILogProvider logProvider)
        {
            _dbProvider = logProvider;
            _eventLogProvider = eventLogProvider;
            _dbProvider.OnError += _dbProvider_OnError;
            _dbProvider.OnDebugMessage += _dbProvider_OnDebugMessage;
        }
        public LogManager(int minimalLevel, IEventLogProvider eventLogProvider, ILogProvider logProvider):this(eventLogProvider,logProvider)
        {
            _minimalLogLevelID = minimalLevel;
        }
        public LogManager(int minimalLevel, string requestID, IEventLogProvider eventLogProvider, ILogProvider logProvider):this(minimalLevel, eventLogProvider, logProvider)
        {
            _requestID = requestID;
        }
        public int MinimalLogLevelID => _minimalLogLevelID;
        public string RequestID => _requestID;
        private void _dbProvider_OnDebugMessage(object sender, string e)
        {
            WriteSystemEventLog((int)LogCmdlet.Enums.LogLevels.Warning, e);
        }
        private void _dbProvider_OnError(object sender, Exception e)
        {
            WriteSystemEventLog((int)LogCmdlet.Enums.LogLevels.Critical, e.ToString());
        }
        /// <summary>
        /// Writes log to DB
        /// <para></para>Uses the calling method as event source and the manager's request ID if they were not specified
        /// <para></para>
        /// <para></para>Doesn't throw exceptions
        /// </summary>
        /// <param name="logLevel"></param>
        /// <param name="message"></param>
        /// <param name="eventSource"></param>
        /// <param name="requestID"></param>
        /// <param name="identityValue"></param>
        public void WriteDBLog(int logLevel,string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            try
            {
                // Example: with minimum 2, a Warning (1) is dropped and an Error (2) is written.
                if (logLevel < _minimalLogLevelID || string.IsNullOrWhiteSpace(message))
                {
                    return;
                }


                eventSource = GetEventSource(eventSource);
                if (string.IsNullOrWhiteSpace(requestID))
                {
                    requestID = _requestID;
                }

                _dbProvider?.WriteLog(message, logLevel, eventSource, requestID, identityValue);
            }
            catch (Exception ex)
            {
                // A failing database write is reported to the system event log at Critical instead
                // of propagating, and even that report is dropped if Critical is below the
                // minimum.
                WriteSystemEventLog((int)LogCmdlet.Enums.LogLevels.Critical, $"Could not write message{ex.ToString()}");
            }
        }

        private static string GetEventSource(string eventSource)
        {
            if (string.IsNullOrWhiteSpace(eventSource))
            {
                // Depth 3 skips GetFullMethodName, this method and the public write method,
                // landing on their caller.
                eventSource = ReflectionHelper.GetFullMethodName(3);
                // A direct call from the Add-DbLog cmdlet is recorded as a PowerShell script
                // source.
                if (eventSource.Equals("AddDbLog.ProcessRecord", StringComparison.OrdinalIgnoreCase))
                {
                    eventSource = "PowerShell script";
                }
            }

            return eventSource;
        }

        public void WriteSystemEventLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {

            if (logLevel < _minimalLogLevelID || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            eventSource = GetEventSource(eventSource);
            _eventLogProvider?.WriteLog(message, logLevel, eventSource, requestID, identityValue);

        }

        public void WriteToAllLogs(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            // The source is resolved once here so both writes record the caller of WriteToAllLogs
            // rather than this method.
            eventSource = GetEventSource(eventSource);

            WriteDBLog(logLevel, message, eventSource, requestID, identityValue);
            WriteSystemEventLog(logLevel, message, eventSource, requestID, identityValue);
        }
        /// <summary>
        /// Handlers are removed before disposing so the provider no longer references this manager.
        /// A second call does nothing, because both fields are nulled.
        /// </summary>
        public void Dispose()
        {
            if (_dbProvider != null)
            {
                _dbProvider.OnError -= _dbProvider_OnError;
                _dbProvider.OnDebugMessage -= _dbProvider_OnDebugMessage;
                _dbProvider?.Dispose();
            }
            _dbProvider = null;
            _eventLogProvider?.Dispose();
            _eventLogProvider = null;
        }
        /// <summary>
        /// There is no range check; for example, 4 suppresses every LogLevels value.
        /// </summary>
        public void SetLogLevel(int newLevel)
        {
            _minimalLogLevelID = newLevel;
        }
        public int GetLogLevel()
        {
            return _minimalLogLevelID;
        }
    }
}
