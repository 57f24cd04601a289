/*
 * Holds the marker that encrypted output starts with and decryption looks for.
 */
namespace CryptCmdlet.Common
{
    public static class CommonStrings
    {
        public const string EncryptedPrefix = "enc:";
    }
}
