/*
 * Add-DbLog cmdlet that writes one message to the log service's database log and then disposes the
 * providers it built for that one write. It returns silently when MinLogLevel exceeds LogLevel or
 * the message is blank. Only after those checks does it look at the shared config and database
 * path, and it throws if either is missing.
 */
using LogCmdlet.Helpers;
using LogServiceCommon;
using SharedModels;
using SharedModels.Helpers;
using SharedModels.Interfaces;
using SharedModels.Providers;
using System;
using System.Management.Automation;

namespace LogCmdlet.API.Cmdlets
{
    [Cmdlet(VerbsCommon.Add, "DbLog")]
    public class AddDbLog : Cmdlet
    {

        [Parameter(Mandatory = true, HelpMessage = "String to be written to log destination")]
        public string Message { get; set; }
        [Parameter]
        public string RequestID { get; set; }
        [Parameter]
        public string IdentityValue { get; set; }
        [Parameter(Mandatory = true)]
        public int LogLevel { get; set; }
        [Parameter(Mandatory = true)]
        public int MinLogLevel { get; set; }

        protected override void ProcessRecord()
        {
            // Example: MinLogLevel 2 with LogLevel 1 writes nothing. LogManager repeats the same
            // check, because MinLogLevel is also passed to it as its minimum.
            if (MinLogLevel > LogLevel)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(Message))
            {
                return;
            }

            ConfigInstance config = LogHelper.Config ?? throw new Exception("LogHelper.Config is NULL");
            if (string.IsNullOrWhiteSpace((LogHelper.DBPathResolver ?? throw new Exception("LogHelper.DBPathResolver is NULL")).Path))
            {
                throw new Exception("dbPathResolver.Path is NULL");
            }

            using (ILogProvider dataBaseLogProvider = new ServiceLogProvider(config.ConnectorName))
            using (SystemLogProvider eventLogProvider = new SystemLogProvider(null))
            using (LogManager manager = new LogManager(MinLogLevel, eventLogProvider, dataBaseLogProvider))
            {
                // A null event source makes LogManager derive one from the call stack, and it
                // renames this method's name to "PowerShell script".
                manager.WriteDBLog(LogLevel, Message, null, RequestID, IdentityValue);
            }
        }
    }
}
