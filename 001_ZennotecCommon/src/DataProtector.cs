/*
 * Encrypts and decrypts secrets with the platform data protection API, using one scope, machine or
 * current user, fixed at construction.
 */
using System.Security.Cryptography;

namespace Zennotec.Common
{
    /// <summary>
    /// Protects secrets for the registry with the platform's data protection (ProtectedData).
    /// </summary>
    public class DataProtector
    {
        public enum Store { USE_MACHINE_STORE, USE_USER_STORE }

        private readonly DataProtectionScope _scope;

        public DataProtector(Store store)
        {
            // Machine scope lets any account on this machine decrypt; user scope allows only the
            // same user account.
            _scope = store == Store.USE_MACHINE_STORE ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        }

        public byte[] Encrypt(byte[] plainText, byte[] optionalEntropy)
        {
            return ProtectedData.Protect(plainText, optionalEntropy, _scope);
        }

        public byte[] Decrypt(byte[] cipherText, byte[] optionalEntropy)
        {
            // The entropy must match the one used at encryption, or Unprotect throws a
            // CryptographicException.
            return ProtectedData.Unprotect(cipherText, optionalEntropy, _scope);
        }
    }
}
