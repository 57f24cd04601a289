/*
 * Restore-Simulation cmdlet that parses a JSON request string, passes its password values through
 * decryption via JSONHidePassword, and writes the indented result to the pipeline. A blank input
 * throws. A parse or decrypt failure does not throw: the hider reports it through OnError, this
 * cmdlet logs it to the database log at Error level, and the output is then the input string
 * unchanged.
 */
using LogCmdlet.Helpers;
using Newtonsoft.Json;
using SharedModels;
using SharedModels.Helpers;
using SharedModels.Interfaces;
using SharedModels.Providers;
using System;
using System.Management.Automation;

namespace LogCmdlet.API.Cmdlets
{
    [Cmdlet(VerbsData.Restore, "Simulation")]
    public class RestoreSimulation : Cmdlet
    {

        [Parameter(Mandatory = true, HelpMessage = "Specify request string to create simulation file")]
        public string SimulationString { get; set; }

        protected override void ProcessRecord()
        {

            if (string.IsNullOrWhiteSpace(SimulationString))
            {
                throw new Exception("Cannot save simulation file if RequestString is empty");
            }

            string recoveredString = string.Empty;

            using (JSONHidePassword passwordHider = new JSONHidePassword())
            {
                passwordHider.OnError += PasswordHider_OnError;
                recoveredString = passwordHider.RecoverPassword(SimulationString, Newtonsoft.Json.Formatting.Indented);

            }
            WriteObject(recoveredString);
        }


        /// <summary>
        /// For each error message, opens a short-lived connection to the log service named by the
        /// config, writes the message and disposes the connection.
        /// </summary>
        private void PasswordHider_OnError(object sender, string e)
        {
            string connectorName = "RestoreSimulation cmdlet";
            ConfigInstance config = LogHelper.Config;
            using (ILogProvider logProvider = new ServiceLogProvider(config.ConnectorName))
            using (SystemLogProvider eventLogProvider = new SystemLogProvider(connectorName))
            using (LogManager manager = new LogManager(eventLogProvider, logProvider))
            {
                manager.WriteDBLog((int)LogCmdlet.Enums.LogLevels.Error, e);
            }
        }
    }
}
