/*
 * Holds process-wide logging settings that the static constructor loads once. The config is
 * deserialized from the JSON file at ConfigHelper's path if that file exists; otherwise it stays
 * null, and the log managers and cmdlets that check it then throw. The path resolver is always
 * created.
 */
using System.IO;
using LogCmdlet.API.Interfaces;
using Newtonsoft.Json;
using SharedModels;

namespace LogCmdlet.Helpers
{
    public static class LogHelper
    {

        private static ConfigInstance _config;
        public static ConfigInstance Config { get => _config; }
        private static ILogDBPathResolver _dBPathResolver;
        public static ILogDBPathResolver DBPathResolver { get => _dBPathResolver; }
        static LogHelper()
        {
            string configPath = SharedModels.Helpers.ConfigHelper.GetPath();
            if (File.Exists(configPath))
            {
                string stringConfig = File.ReadAllText(configPath);
                _config = JsonConvert.DeserializeObject<ConfigInstance>(stringConfig);
            }
            _dBPathResolver = new LogDBPathResolver();
        }
    }
}
