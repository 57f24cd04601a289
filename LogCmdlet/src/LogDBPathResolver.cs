/*
 * Computes the log database path once, as Log.db in the directory of ConfigHelper's config file.
 * The directory lookup is virtual, and because it is called from the constructor, an override runs
 * before the subclass constructor body.
 */
using LogCmdlet.API.Interfaces;
using SharedModels.Helpers;
using System.IO;

namespace LogCmdlet
{
    public class LogDBPathResolver : ILogDBPathResolver
    {
        const string LogFileName = "Log.db";
        public LogDBPathResolver()
        {
            Path = System.IO.Path.Combine(GetExecutingDirectoryName(), LogFileName);
        }
        protected virtual string GetExecutingDirectoryName()
        {
            return System.IO.Path.GetDirectoryName(ConfigHelper.GetPath());
        }
        public string Path
        {
            get;
            private set;
        }
    }
}
