using System;
using System.Security.Cryptography;
using System.Text;

namespace UILib.Utils
{
    /// <summary>
    /// Text protected with the Windows Data Protection API (base64), with a secret such as the user's access token as entropy.
    /// </summary>
    public static class ProtectData
    {
        public static string EncryptString(string data, string entropy, DataProtectionScope scope)
        {
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(data), GetEntropy(entropy), scope);
            return Convert.ToBase64String(protectedBytes);
        }

        public static string DecryptString(string encryptedData, string entropy, DataProtectionScope scope)
        {
            byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), GetEntropy(entropy), scope);
            return Encoding.UTF8.GetString(bytes);
        }

        private static byte[] GetEntropy(string entropy)
        {
            return string.IsNullOrEmpty(entropy) ? null : Encoding.UTF8.GetBytes(entropy);
        }
    }
}
