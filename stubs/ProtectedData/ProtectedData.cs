// Stand-in for Windows DPAPI (System.Security.ProtectedData), which neither PowerShell 7 on Linux
// nor Mono can share: data is sealed with a key derived from this machine's id and the entropy,
// so another machine or another entropy fails with CryptographicException.
using System.IO;
using System.Linq;
using System.Text;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private const int IvSize = 16;
        private const int MacSize = 32;

        /// <summary>
        /// A null userData fails here with NullReferenceException, where the real ProtectedData
        /// throws ArgumentNullException.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            using var aes = CreateAes(optionalEntropy, scope, out var macKey);
            using var encryptor = aes.CreateEncryptor();
            var cipher = aes.IV.Concat(encryptor.TransformFinalBlock(userData, 0, userData.Length)).ToArray();
            using var hmac = new HMACSHA256(macKey);
            return cipher.Concat(hmac.ComputeHash(cipher)).ToArray();
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            using var aes = CreateAes(optionalEntropy, scope, out var macKey);
            // A null encryptedData gets NullReferenceException from this length check, not the
            // ArgumentNullException of the real class.
            if (encryptedData.Length < IvSize + MacSize)
            {
                throw new CryptographicException("The data is not protected data.");
            }

            var cipher = encryptedData.Take(encryptedData.Length - MacSize).ToArray();
            using var hmac = new HMACSHA256(macKey);
            if (!hmac.ComputeHash(cipher).SequenceEqual(encryptedData.Skip(cipher.Length)))
            {
                throw new CryptographicException("The data was protected on another machine or with another entropy.");
            }

            aes.IV = cipher.Take(IvSize).ToArray();
            using var decryptor = aes.CreateDecryptor();
            return decryptor.TransformFinalBlock(cipher, IvSize, cipher.Length - IvSize);
        }

        private static Aes CreateAes(byte[] entropy, DataProtectionScope scope, out byte[] macKey)
        {
            var owner = scope == DataProtectionScope.CurrentUser ? Environment.UserName : string.Empty;
            var secret = Encoding.UTF8.GetBytes(MachineId() + "|" + owner);
            using var derive = new HMACSHA256(secret);
            var material = derive.ComputeHash(entropy ?? new byte[0]);
            macKey = new HMACSHA256(material).ComputeHash(Encoding.UTF8.GetBytes("mac"));
            var aes = Aes.Create();
            aes.Key = new HMACSHA256(material).ComputeHash(Encoding.UTF8.GetBytes("key"));
            return aes;
        }

        private static string MachineId()
        {
            const string machineIdPath = "/etc/machine-id";
            return File.Exists(machineIdPath) ? File.ReadAllText(machineIdPath).Trim() : Environment.MachineName;
        }
    }
}
