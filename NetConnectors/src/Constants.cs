/*
 * Exposes the config file path, recomputed by ConfigHelper.GetPath on every read.
 */
using SharedModels.Helpers;

namespace NetConnectors
{
    internal class Constants
    {
        #region Properties

        public static string ConfigPath
        {
            get { return ConfigHelper.GetPath(); }
        }
        #endregion
    }
}
