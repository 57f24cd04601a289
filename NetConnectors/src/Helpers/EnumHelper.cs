/*
 * Converts an enum value to its underlying integer with Convert.ToInt32.
 */
using System;

namespace NetConnectors.Helpers
{
    internal static class EnumHelper
    {
        internal static int ToInt32(this Enum enumValue)
        {
            return Convert.ToInt32(enumValue);
        }
    }
}
