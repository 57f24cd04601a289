/*
 * Numeric log levels; the minimum-level checks compare these numbers, and each Description equals
 * its name.
 */
using System.ComponentModel;

namespace LogCmdlet.Enums
{
    public enum LogLevels
    {
        [Description("Info")]
        Info = 0,
        [Description("Warning")]
        Warning = 1,
        [Description("Error")]
        Error = 2,
        [Description("Critical")]
        Critical = 3
    }
}
