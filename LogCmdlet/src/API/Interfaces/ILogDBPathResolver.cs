/*
 * Supplies the log database file path, which callers check is non-blank before logging.
 */
namespace LogCmdlet.API.Interfaces
{
    public interface ILogDBPathResolver
    {
        string Path { get; }
    }
}
