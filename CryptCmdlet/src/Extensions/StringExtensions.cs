/*
 * Tests whether text begins with the prefix that Encrypt prepends, ignoring case, without decoding
 * or decrypting anything.
 */
using CryptCmdlet.Common;
using System;

namespace CryptCmdlet.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Case-insensitive match; null yields false.
        /// </summary>
        public static bool IsEncryptedString(this string? text)
        {
            // Leading whitespace is not trimmed, so " enc:QUJD" yields false.
            return text?.StartsWith(CommonStrings.EncryptedPrefix, StringComparison.OrdinalIgnoreCase) ?? false;
        }
    }
}
