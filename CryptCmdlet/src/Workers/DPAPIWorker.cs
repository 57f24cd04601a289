/*
 * Encrypts and decrypts text with Windows DPAPI at machine scope, so any user on the same machine
 * can decrypt given the same entropy. Text is UTF-16 encoded, ciphertext travels as Base64, and
 * the salt becomes the optional entropy.
 */
using CryptCmdlet.Interfaces;
using System;
using System.Security.Cryptography;
using System.Text;

namespace CryptCmdlet.Workers
{
    public class DPAPIWorker : ICryptoWorker
    {
        /// <summary>
        /// Entropy used when the caller gives no salt, so encrypting and decrypting without a salt
        /// still match.
        /// </summary>
        private readonly byte[] defaultSalt = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00
        };

        public string DecryptFromString(string encryptedString, string password, string salt)
        {
            // Throws FormatException if the text is not valid Base64.
            var encryptedBytes = Convert.FromBase64String(encryptedString);

            // A blank salt falls back to the default, so a salt of spaces decrypts the same as no
            // salt. This rule must match EncryptToString exactly.
            var saltBytes = string.IsNullOrWhiteSpace(salt)
                ? defaultSalt
                : Encoding.Unicode.GetBytes(salt);

            // Unprotect throws CryptographicException if the entropy or machine differs from those
            // used to protect.
            var encodedValue = ProtectedData.Unprotect(encryptedBytes, saltBytes, DataProtectionScope.LocalMachine);

            return Encoding.Unicode.GetString(encodedValue);
        }

        public string EncryptToString(string initialString, string password, string salt)
        {
            // Uses UTF-16, matching the decoding in DecryptFromString.
            var encodedValue = Encoding.Unicode.GetBytes(initialString);

            var saltBytes = string.IsNullOrWhiteSpace(salt)
                ? defaultSalt
                : Encoding.Unicode.GetBytes(salt);

            var encryptedBytes = ProtectedData.Protect(encodedValue, saltBytes, DataProtectionScope.LocalMachine);

            return Convert.ToBase64String(encryptedBytes);
        }
    }
}
