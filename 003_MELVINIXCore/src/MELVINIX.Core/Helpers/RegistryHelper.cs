/*
 * Performs a compare-and-set write of a string value under the current user's registry hive.
 */
using Microsoft.Win32;
using System;

namespace MELVINIX.Core.Helpers
{
    internal static class RegistryHelper
    {
        /// <summary>
        /// Writes newValue only when the current text equals currentValue; a blank path, null
        /// valueName, missing key or mismatch returns false, and a missing value reads as null.
        /// </summary>
        public static bool SetCurrentUserKeyValue(string registryPath, string valueName, string currentValue, string newValue)
        {
            if (string.IsNullOrWhiteSpace(registryPath) || valueName == null)
            {
                return false;
            }

            // Opened writable so SetValue can succeed; the finally block disposes it on every
            // return.
            var key = Registry.CurrentUser.OpenSubKey(registryPath, true);
            try
            {
                if (key == null)
                {
                    return false;
                }
                
                var rawValue = key.GetValue(valueName)?.ToString();
                if (rawValue != currentValue)
                {
                    return false;
                }
                
                key.SetValue(valueName, newValue, RegistryValueKind.String);
                return true;
            }
            finally
            {
                key?.Dispose();
            }
        }
    }
}
