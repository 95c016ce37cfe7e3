using System;
using System.Security.Cryptography;
using System.Text;

namespace UILib.Extensions
{
    /// <summary>
    /// Text kept protected for the current Windows user (Data Protection API, base64), as saved credentials are.
    /// </summary>
    public static class StringProtectionExtensions
    {
        public static string Encrypt(this string value, byte[] entropy)
        {
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        public static string Decrypt(this string value, byte[] entropy)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
