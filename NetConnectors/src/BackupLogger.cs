using LogCmdlet.API.Enums;
using LogCmdlet.API.Interfaces;
using SharedModels.Enums;
using System;
using System.IO;
using System.Reflection;

namespace NetConnectors
{
    /// <summary>
    /// This class is purposed to write log to folder, if the logging module described in appsettings, can't be initialized for some reason
    /// </summary>
    internal class BackupLogger : ILogManager
    {
        private readonly string LogFilePath;

        private const string BackupLogFileName = "BackupLog.txt";

        public BackupLogger()
        {
            // The folder comes from the calling assembly's location rather than the working
            // directory, which for a Windows service is usually the system folder. The file
            // therefore sits next to the binary that created this logger.
            string executableFolder = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            LogFilePath = Path.Combine(executableFolder, BackupLogFileName);
        }

        #region Interface implementation

        /// <summary>
        /// Write log record to file
        /// </summary>
        /// <param name="backupLogType">Type of log specified in BackupLogger class</param>
        /// <param name="logLevel">Specific log level. Note that backup logger will always write 
        /// the message regardless of the level</param>
        /// <param name="message">Message inside log event</param>
        /// <param name="eventSource">Event source</param>
        /// <param name="requestID">RabbitMQ request ID</param>
        /// <param name="identityValue">RabbitMQ identity value</param>
        private void WriteLogRecord(string backupLogType, int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            string logPayload;

            // Each record is one line of fields joined by " | ", ending in a newline so that
            // appended records stay separate. Null optional fields come out empty, for example
            // "Source =  | ".
            logPayload = $"{DateTime.Now.ToString("dddd, dd MMMM yyyy HH:mm:ss.fff")} | " +
                $"BackupLogType = {backupLogType} | " +
                $"EventLevel = {logLevel} | " +
                $"Source = {eventSource} | " +
                $"RequestID = {requestID} | " +
                $"IdentityValue = {identityValue} | " +
                $"{message} {Environment.NewLine}";

            // Failures are swallowed because this is the last-resort logger and has nowhere else
            // to report them. A locked or read-only file means the record is lost, but the caller
            // never sees an exception.
            try
            {
                // AppendAllText creates the file if it is missing and opens and closes it on every
                // call, so the file is never held open between records.
                File.AppendAllText(LogFilePath, logPayload);
            }
            catch
            {
                ;
            }
        }

        public int GetLogLevel()
        {
            // The level is fixed at Debug, so callers that check it before logging will send
            // everything here.
            WriteLogRecord(nameof(BackupLogger) + " internal", (int)LogLevel.Debug, $"GetLogLevel requested. Returning 0, as this is backup logger", nameof(BackupLogger));
            return (int)LogLevel.Debug;
        }

        public void SetLogLevel(int newLevel)
        {
            // The requested level is only recorded, not applied; this logger has no level state to
            // change.
            WriteLogRecord(nameof(BackupLogger) + " internal", (int)LogLevel.Debug, $"SetLogLevel with newLeve = '{newLevel}' requested. Ignoring it, as we are inside backup logger", nameof(BackupLogger));            
        }

        public void WriteDBLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            WriteLogRecord(nameof(WriteDBLog), logLevel, message, eventSource, requestID, identityValue);
        }

        public void WriteSystemEventLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            WriteLogRecord(nameof(WriteSystemEventLog), logLevel, message, eventSource, requestID, identityValue);
        }

        public void WriteToAllLogs(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            WriteLogRecord(nameof(WriteToAllLogs), logLevel, message, eventSource, requestID, identityValue);
        }

        public void Dispose()
        {
            // Nothing to dispose
        }

        #endregion
    }
}
