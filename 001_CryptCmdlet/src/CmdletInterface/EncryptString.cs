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
            var result = Encypt(StringToEnctypt, Entroypy);

            WriteObject(result);
        }

        /// <summary>
        /// Always prefixes the result, so the output is "enc:" followed by Base64. Unlike Decrypt,
        /// blank input is not passed through. Empty text is still encrypted.
        /// </summary>
        public string Encypt(string? stringToEncrypt, string? salt)
        {
            var api = new SymmetricCrypt(new DPAIPWorker());
            var encryptedString = api.EncryptToString(stringToEncrypt, null, salt);

            return CommonStrings.EncryptedPrefix + encryptedString;
        }
    }
}
