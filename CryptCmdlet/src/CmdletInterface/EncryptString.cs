using CryptCmdlet.API;
using CryptCmdlet.Common;
using CryptCmdlet.Workers;
using System.Management.Automation;

namespace CryptCmdlet.CmdletInterface
{
    [Cmdlet(VerbsData.ConvertTo, "EncryptedString")]
    public class EncryptString : PSCmdlet
    {
        [Parameter(HelpMessage = "String that should be encrypted")]
        public string? StringToEnctypt { get; set; }

        [Parameter(HelpMessage = "Optional salt")]
        public string? Entroypy { get; set; }

        protected override void ProcessRecord()
        {
            var result = Encrypt(StringToEnctypt, Entroypy);

            WriteObject(result);
        }

        /// <summary>
        /// Prefixes the result, so the output is "enc:" followed by Base64. Null is returned
        /// unchanged, as Decrypt does; unlike Decrypt, empty or blank text is still encrypted.
        /// </summary>
        public string Encrypt(string? stringToEncrypt, string? salt)
        {
            if (stringToEncrypt == null)
            {
                return stringToEncrypt;
            }

            var api = new SymmetricCrypt(new DPAPIWorker());
            var encryptedString = api.EncryptToString(stringToEncrypt, null, salt);

            return CommonStrings.EncryptedPrefix + encryptedString;
        }
    }
}
