/*
 * Reverses DataEncryptor: the Base64 text is decoded, unprotected with DPAPI using the UTF-8
 * entropy bytes and scope, and read back as UTF-8.
 */
namespace RALNONO.Common.Cryptography
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// DataEncryptor が暗号化した Base64 の文字列を DPAPI（ProtectedData）で復号する。
    /// </summary>
    public static class DataDecryptor
    {
        public static string Decrypt(string data, string entropy, DataProtectionScope scope)
        {
            // Entropy and scope must match the ones used to encrypt, otherwise Unprotect throws
            // CryptographicException.
            byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(data), Encoding.UTF8.GetBytes(entropy), scope);
            return Encoding.UTF8.GetString(decrypted);
        }
    }
}
