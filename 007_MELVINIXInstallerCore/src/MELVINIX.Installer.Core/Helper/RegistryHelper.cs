using System;
using System.Collections.Generic;
using System.Linq;

using MELVINIX.Installer.Core.Extensions;

using Microsoft.Win32;

namespace MELVINIX.Installer.Core.Helper
{
    /// <summary>
    /// Provides helper methods for working with the Windows registry.
    /// </summary>
    internal static class RegistryHelper
    {
        /// <summary>
        /// Retrieves a list of registry keys that match specified name and value criteria.
        /// </summary>
        /// <param name="keyName">The registry key name to search for.</param>
        /// <param name="elementName">The element name to search for within each subkey.</param>
        /// <param name="elementValue">The element value to match.</param>
        public static List<RegistryKey?> GetRegistryKeyList(
            string keyName,
            string elementName,
            string elementValue
        )
        {
            try
            {
                // A missing keyName makes rootNetKey null. The dereference below then throws, and
                // the catch returns an empty list.
                var rootNetKey = Registry.LocalMachine.OpenSubKey(keyName);

                // Subkeys are opened writable, so one subkey that cannot be opened for writing
                // empties the whole result. The returned keys stay open and belong to the caller.
                return rootNetKey!
                    .GetSubKeyNames()
                    .Select(netKey => rootNetKey.OpenSubKey(netKey, true))
                    .Where(subKey =>
                    {
                        // The empty-array default makes an absent value never match. A
                        // multi-string matches if any entry equals elementValue, and a plain
                        // string must equal it, both ignoring case.
                        var raw = subKey!.GetValue(elementName, Array.Empty<string>());
                        bool valueMatch =
                            raw is string[] arr && arr.Any(key => key.Equals(elementValue, StringComparison.OrdinalIgnoreCase))
                            || (raw is string s && s.Equals(elementValue, StringComparison.OrdinalIgnoreCase));

                        return valueMatch;
                    })
                    .ToList();
            }
            catch
            {
                return [];
            }
        }

        /// <summary>
        /// Retrieves a registry subkey from the local machine.
        /// </summary>
        /// <param name="subKeyPath">The path of the sub key to retrieve.</param>
        /// <returns>RegistryKey or null if not exists</returns>
        public static RegistryKey? GetSubKey(string subKeyPath)
        {
            try
            {
                return Registry.LocalMachine.OpenSubKey(subKeyPath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets a registry value under HKCU\<registryPath>\<valueName>.
        /// Returns true on success; false on any error.
        /// </summary>
        public static bool SetCurrentUserKeyValue(string registryPath, string valueName, object value)
        {
            if (string.IsNullOrWhiteSpace(registryPath) || string.IsNullOrWhiteSpace(valueName))
                return false;

            // Ensure the key exists and is writable under HKCU
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(registryPath, writable: true);
            // CreateSubKey opens the key if it exists and creates it otherwise.
            if (key is null)
                return false;

            // The registry value kind is inferred from the runtime type of value.
            key.SetValue(valueName, value);
            return true;
        }

        /// <summary>
        /// Returns an array of subkeys contained in the specified registry key. 
        /// </summary>
        public static string[] GetSubKeyNames(string completePath)
        {
            if (string.IsNullOrWhiteSpace(completePath))
                return [];

            try
            {
                // A malformed path or unsupported hive throws ArgumentException here, and the
                // catch turns it into an empty array.
                var (baseKey, subKeyPath) = ParseRegistryPath(completePath);

                using RegistryKey? key = baseKey.OpenSubKey(subKeyPath);
                if (key is null)
                    return [];

                return key.GetSubKeyNames();
            }
            catch
            {
                return [];
            }
        }

        /// <summary>
        /// Parses a registry path and returns the base registry key and the subkey path.
        /// </summary>
        /// <param name="completePath">The complete registry path (e.g., "HKEY_CURRENT_USER\Software\...")</param>
        /// <returns>A tuple containing the base RegistryKey and the subkey path as a string.</returns>
        /// <exception cref="ArgumentException">Thrown when the path format is invalid.</exception>
        public static (RegistryKey baseKey, string subKeyPath) ParseRegistryPath(string completePath)
        {
            if (string.IsNullOrWhiteSpace(completePath))
                throw new ArgumentException("Registry path cannot be null or empty.", nameof(completePath));

            // Normalizza il percorso per gestire sia backslash che forward slash
            string normalizedPath = completePath.Trim().Replace('/', '\\');

            // Gestisce il prefisso "Computer" se presente
            if (normalizedPath.StartsWith("Computer", StringComparison.OrdinalIgnoreCase))
            {
                // "Computer\HKEY_LOCAL_MACHINE\Software" becomes "HKEY_LOCAL_MACHINE\Software".
                normalizedPath = normalizedPath.Substring("Computer".Length).TrimStart(['\\']);
            }

            // Divide in due parti: hive e percorso della subkey
            string[] parts = normalizedPath.Split(['\\'], 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                throw new ArgumentException($"Invalid registry path format: {completePath}. Expected format: 'HIVE\\Key\\Path'", nameof(completePath));

            // Uppercasing lets hive names and their short forms match in any case.
            string hiveName = parts[0].Trim().ToUpperInvariant();
            string subKeyPath = parts[1].Trim();

            RegistryKey baseKey = hiveName switch
            {
                "HKEY_CURRENT_USER" or "HKCU" => Registry.CurrentUser,
                "HKEY_LOCAL_MACHINE" or "HKLM" => Registry.LocalMachine,
                "HKEY_CLASSES_ROOT" or "HKCR" => Registry.ClassesRoot,
                "HKEY_USERS" or "HKU" => Registry.Users,
                "HKEY_CURRENT_CONFIG" or "HKCC" => Registry.CurrentConfig,
                _ => throw new ArgumentException($"Unsupported registry hive: {hiveName}. Supported hives: HKEY_CURRENT_USER, HKEY_LOCAL_MACHINE, HKEY_CLASSES_ROOT, HKEY_USERS, HKEY_CURRENT_CONFIG", nameof(completePath))
            };

            return (baseKey, subKeyPath);
        }
    }
}
