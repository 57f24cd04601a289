/*
 * Save-Simulation cmdlet that masks or encrypts password values in a JSON request string and saves
 * the indented result as a new .json file in a Simulation subfolder of the connector folder,
 * creating that folder if needed. If the JSON cannot be parsed, the string is saved as given. Each
 * new file is numbered one past the highest number found among the existing files. Hider errors
 * and warnings, and a failed file write, are logged through the log service named in the shared
 * config instead of failing the cmdlet.
 */
using LogCmdlet.API.Enums;
using LogCmdlet.Helpers;
using Newtonsoft.Json;
using SharedModels;
using SharedModels.Helpers;
using SharedModels.Interfaces;
using SharedModels.Providers;
using System;
using System.IO;
using System.Management.Automation;
using System.Text;

namespace LogCmdlet.API.Cmdlets
{
    [Cmdlet(VerbsData.Save, "Simulation")]
    public class SaveSimulation : Cmdlet
    {
        public const string SimulationFolderName = "Simulation";

        [Parameter(Mandatory = true, HelpMessage = "Specify request string to create simulation file")]
        public string RequestString { get; set; }

        [Parameter(Mandatory = false)]
        public string FunctionName { get; set; }

        [Parameter(Mandatory = true)]
        public string ConnectorFolder { get; set; }

        [Parameter]
        public string ConnectorName { get; set; }

        /// <summary>
        /// When the parameter is omitted it defaults to Hide, the first enum value.
        /// </summary>
        [Parameter]
        public PasswordBehavior PasswordBehavior { get; set; }

        protected override void ProcessRecord()
        {
            if (string.IsNullOrWhiteSpace(RequestString))
            {
                throw new Exception("Cannot save simulation file if RequestString is empty");
            }

            if (string.IsNullOrWhiteSpace(ConnectorFolder))
            {
                throw new Exception("Cannot save simulation file without knowing ConnectorFolder");
            }

            string hiddenEncodedString = string.Empty;

            using (JSONHidePassword passwordHider = new JSONHidePassword())
            {
                passwordHider.OnError += PasswordHider_OnError;
                passwordHider.OnWarning += PasswordHider_OnWarning;
                hiddenEncodedString = passwordHider.HidePassword(RequestString, Newtonsoft.Json.Formatting.Indented, PasswordBehavior);
            }

            string simulationFolder = Path.Combine(ConnectorFolder, SimulationFolderName);

            if (!Directory.Exists(simulationFolder))
            {   // libConnectors\HelloWorld\Simulation
                Directory.CreateDirectory(simulationFolder);
            }

            // Only the top level of the Simulation folder is scanned.
            string[] files = Directory.GetFiles(simulationFolder, "*.json");

            string filename = GetNextFileName(files, FunctionName);

            string jsonPath = Path.Combine(simulationFolder, filename);

            try
            {
                File.WriteAllText(jsonPath, hiddenEncodedString, Encoding.UTF8);
                
            }
            catch (Exception e)
            {
                PasswordHider_OnError(this, $"Error writing simulation record to disk - '{e.ToString()}'");
            }
        }

        /// <summary>
        /// Names take the form function-number-time, for example Login-4-14_05_09_123.json. The
        /// number is one past the highest middle part among existing names that split on '-' into
        /// exactly three parts. Names with a different dash count, or with a non-numeric middle
        /// part, are ignored. Example: existing Login-0-… and Login-3-… give 4. Files of every
        /// function share this one counter.
        /// </summary>
        internal string GetNextFileName(string[] existingSimulationFiles, string functionName)
        {

            // A null list yields number 0 and keeps the function name exactly as passed, because
            // the UNDEFINED default is applied only after this return.
            if (existingSimulationFiles == null)
            {
                // The time of day includes milliseconds, but the name carries no date.
                return $"{functionName}-0-{DateTime.Now.ToString("HH_mm_ss_fff")}.json";            //MonitorSmartTasks-1-11_04_53_585.json
            }

            if (string.IsNullOrWhiteSpace(functionName))
            {
                functionName = "UNDEFINED";
            }

            int resultNumber = 0;

            foreach (string currentFilePath in existingSimulationFiles)
            {
                string currentFileName = Path.GetFileName(currentFilePath); //MonitorSmartTasks-3-15_58_18_873.json
                string[] split = currentFileName.Split(new char[] { '-' });
                if (split.Length != 3)
                {
                    continue;
                }
                if (int.TryParse(split[1], out int result))
                {
                    if (result >= resultNumber)
                    {
                        resultNumber = result + 1;
                    }
                }
            }

            return $"{functionName}-{resultNumber}-{DateTime.Now.ToString("HH_mm_ss_fff")}.json";

        }

        /// <summary>
        /// When ConnectorName is blank, this sets it as a side effect, and it then serves as the
        /// event source for the system event log provider. The database connection uses the
        /// config's connector name instead.
        /// </summary>
        private void PasswordHider_OnError(object sender, string e)
        {
            if (string.IsNullOrWhiteSpace(ConnectorName))
            {
                ConnectorName = "SaveSimulation cmdlet";
            }
            ConfigInstance config = LogHelper.Config;
            using (ILogProvider logProvider = new ServiceLogProvider(config.ConnectorName))
            using (SystemLogProvider eventLogProvider = new SystemLogProvider(ConnectorName))
            using (LogManager manager = new LogManager(eventLogProvider, logProvider))
            {
                manager.WriteDBLog((int)LogCmdlet.Enums.LogLevels.Error, e);
            }
        }
        /// <summary>
        /// Works the same way as the error handler but logs at Warning level.
        /// </summary>
        private void PasswordHider_OnWarning(object sender, string e)
        {
            if(string.IsNullOrWhiteSpace(ConnectorName))
            {
                ConnectorName = "SaveSimulation cmdlet";
            }
            ConfigInstance config = LogHelper.Config;
            using (ILogProvider logProvider = new ServiceLogProvider(config.ConnectorName))
            using (SystemLogProvider eventLogProvider = new SystemLogProvider(ConnectorName))
            using (LogManager manager = new LogManager(eventLogProvider, logProvider))
            {
                manager.WriteDBLog((int)LogCmdlet.Enums.LogLevels.Warning, e);
            }
        }
    }
}
