/*
 * Helpers for reading INI-style values and mapping platform names to architecture aliases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Bootstrapper.Helper
{
    public static class Util
    {
        internal static string GetValue(string section, string key, string filePath, string defaultValue = "")
        {
            // Values longer than the 1024-character buffer come back truncated, and defaultValue
            // is returned when the key or file is missing.
            var temp = new StringBuilder(capacity: 1024);
            NativeMethods.GetPrivateProfileString(section, key, defaultValue, temp, temp.Capacity, filePath);
            return temp?.ToString();
        }

        internal static string GetCakeConfigValue(string section, string key, string defaultValue = "")
        {
            // Resolved against the current working directory, four levels up, so the result
            // depends on where the process was started.
            var cakeConfig = Path.GetFullPath("../../../../Build/cake.config");
            return GetValue(section, key, cakeConfig, defaultValue);
        }

        private static readonly Dictionary<string, string> ArchitectureAlias = new Dictionary<string, string>
        {
            { "arm64", "arm64" },
            { "arm", "arm64" },
            { "x64", "amd64" },
            { "x86", "i386" }
        };

        internal static string GetSystemArchitectureAlias(string platform)
        {
            // Lookup ignores case, so "X64" gives "amd64". "arm" also maps to "arm64", and unknown
            // names give an empty string.
            if (ArchitectureAlias.TryGetValue(platform.ToLower(), out string alias))
            {
                return alias;
            }
            return string.Empty;
        }
    }
}
