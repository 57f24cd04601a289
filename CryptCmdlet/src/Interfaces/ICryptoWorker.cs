/*
 * Contract for a reversible text cipher that takes a password and a salt.
 */
namespace CryptCmdlet.Interfaces
{
    public interface ICryptoWorker
    {
        string EncryptToString(string initialString, string password, string salt);       
        string DecryptFromString(string encryptedString, string password, string salt);
    }
}
