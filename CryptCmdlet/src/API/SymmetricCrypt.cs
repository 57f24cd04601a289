/*
 * Wraps an ICryptoWorker and forwards encryption and decryption calls to it unchanged. Callers
 * choose the algorithm by passing a different worker.
 */
using CryptCmdlet.Interfaces;
using System;

namespace CryptCmdlet.API
{
    public class SymmetricCrypt
    {
        private ICryptoWorker _cryptoWorker;
        public SymmetricCrypt(ICryptoWorker cryptoWorker)
        {
            // A null worker is rejected here, so the forwarding methods can call it without
            // checking.
            _cryptoWorker = cryptoWorker ?? throw new ArgumentNullException($"{nameof(cryptoWorker)} should not be null at Crypt ctor");
        }

        public string EncryptToString(string initialString, string password, string salt)
        {
            return _cryptoWorker.EncryptToString(initialString, password, salt);
        }

        public string DecryptFromString(string encryptedString, string password, string salt)
        {
            return _cryptoWorker.DecryptFromString(encryptedString, password, salt);
        }
    }
}
