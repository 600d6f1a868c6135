/*
 * Protects a string with DPAPI in the given scope, mixing in the UTF-8 bytes of the entropy, and
 * returns the ciphertext as Base64 so it can be stored as text.
 */
namespace RALNONO.Common.Cryptography
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// 文字列を DPAPI（ProtectedData）で暗号化し、Base64 の文字列にする。
    /// </summary>
    public static class DataEncryptor
    {
        public static string Encrypt(string data, string entropy, DataProtectionScope scope)
        {
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(data), Encoding.UTF8.GetBytes(entropy), scope);
            return Convert.ToBase64String(encrypted);
        }
    }
}
