/*
 * Wraps a string in double quotes, so abc becomes "abc".
 */
namespace NetConnectors.Extensions
{
    public static class StringExtensions
    {
        public static string ToConsoleString(this string str)
        {
            return $"\"{str}\"";
        }
    }
}
