using System.IO;

namespace SharedModels.Helpers
{
    public static class ConfigHelper
    {
        public const string ConfigFileName = "appsettings.json";

        /// <summary>
        /// The settings file beside the assembly that holds this class.
        /// </summary>
        public static string GetPath()
        {
            return Path.Combine(Path.GetDirectoryName(typeof(ConfigHelper).Assembly.Location), ConfigFileName);
        }
    }
}
