/*
 * Log severity levels, numbered implicitly from Debug as 0.
 */
namespace SharedModels.Enums
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Critical,
        Off,
        /// <summary>
        /// Fatal is 6, which puts it numerically above Off at 5.
        /// </summary>
        Fatal
    }
}
