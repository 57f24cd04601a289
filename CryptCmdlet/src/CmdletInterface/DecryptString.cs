/*
 * Implements the ConvertFrom-EncryptedString cmdlet. It takes text produced by the encrypt side,
 * strips the "enc:" marker and decrypts the rest with a DPAPI-backed worker, passing the optional
 * salt through. Text without the marker is written back as given.
 */
using CryptCmdlet.API;
using CryptCmdlet.Common;
using CryptCmdlet.Workers;
using System;
using System.Management.Automation;

namespace CryptCmdlet.CmdletInterface
{
    [Cmdlet(VerbsData.ConvertFrom, "EncryptedString")]
    public class DecryptString : PSCmdlet
    {
        [Parameter(HelpMessage = "String that should be decrypted")]
        public string? StringToDecrypt { get; set; }

        [Parameter(HelpMessage = "Optional salt")]
        public string? Entroypy { get; set; }

        protected override void ProcessRecord()
        {
            var result = Decrypt(StringToDecrypt, Entroypy);

            WriteObject(result);
        }

        public string Decrypt(string? stringToDecrypt, string? salt)
        {
            // Null, empty or blank input is returned unchanged rather than decrypted.
            if (string.IsNullOrWhiteSpace(stringToDecrypt))
            {
                return stringToDecrypt;
            }

            // Leading whitespace is ignored only for the prefix check, and unmarked input is
            // returned untrimmed.
            var value = stringToDecrypt.TrimStart();

            if (!value.StartsWith(CommonStrings.EncryptedPrefix))
            {
                return stringToDecrypt;
            }

            // For example, "  enc:QUJD" trims to "enc:QUJD" and leaves "QUJD" for Base64 decoding.
            var encryptedValue = value.Substring(CommonStrings.EncryptedPrefix.Length);
            var api = new SymmetricCrypt(new DPAPIWorker());

            // No password is passed, so only the salt varies the decryption.
            return api.DecryptFromString(encryptedValue, null, salt);
        }
    }
}
