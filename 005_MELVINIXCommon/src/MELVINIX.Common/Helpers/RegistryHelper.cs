using System;
using System.Collections.Generic;
using System.IO;
using MELVINIX.Common.Enums;
using Microsoft.Win32;
using Serilog;

namespace MELVINIX.Common.Helpers;

/// <summary>
/// Helper class for Windows Registry operations related to application uninstallation.
/// </summary>
public static class RegistryHelper
{
  private const string UninstallRegistryPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
  private const string UninstallRegistryPathWow6432 = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
  private const string DisplayNameValue = "DisplayName";
  private const string DisplayVersionValue = "DisplayVersion";
  private const string UninstallStringValue = "UninstallString";
  private const string ControlSetServicesPath = @"SYSTEM\CurrentControlSet\Services\";

  /// <summary>
  /// Parses a full registry path into its hive and key components.
  /// </summary>
  /// <param name="completePath">Full registry path, e.g., "Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\..."</param>
  /// <returns>Tuple containing the registry hive and the remaining key path.</returns>
  /// <exception cref="ArgumentException">Thrown when the path is empty or has an unsupported hive.</exception>
  public static (RegistryKey Hive, string KeyPath) ParseRegistryPath(string completePath)
  {
    if (string.IsNullOrWhiteSpace(completePath))
    {
      throw new ArgumentException("Registry path cannot be null or empty.", nameof(completePath));
    }

    // Normalize path separators
    string trimmed = completePath.Trim().Replace('/', '\\');

    // Remove optional "Computer" prefix (e.g., "Computer\HKEY_LOCAL_MACHINE\...")
    if (trimmed.StartsWith("Computer", StringComparison.OrdinalIgnoreCase))
    {
      trimmed = trimmed.Substring("Computer".Length).TrimStart('\\');
    }

    // Split into hive and remainder
    string[] splitResult = trimmed.Split(['\\'], 2, StringSplitOptions.RemoveEmptyEntries);
    if (splitResult.Length != 2)
    {
      throw new ArgumentException($"Invalid registry path format: {completePath}. Expected format: 'HIVE\\Key\\Path'", nameof(completePath));
    }

    string hiveToken = splitResult[0].Trim().ToUpperInvariant();
    string remainderPath = splitResult[1].Trim();

    // Resolve known hive aliases
    RegistryKey hiveKey = hiveToken switch
    {
      "HKEY_CURRENT_USER" or "HKCU" => Registry.CurrentUser,
      "HKEY_LOCAL_MACHINE" or "HKLM" => Registry.LocalMachine,
      "HKEY_CLASSES_ROOT" or "HKCR" => Registry.ClassesRoot,
      "HKEY_USERS" or "HKU" => Registry.Users,
      "HKEY_CURRENT_CONFIG" or "HKCC" => Registry.CurrentConfig,
      _ => throw new ArgumentException($"Unsupported registry hive: {hiveToken}. Supported hives: HKEY_CURRENT_USER, HKEY_LOCAL_MACHINE, HKEY_CLASSES_ROOT, HKEY_USERS, HKEY_CURRENT_CONFIG", nameof(completePath))
    };

    return (hiveKey, remainderPath);
  }

  /// <summary>
  /// Convenience overload to find uninstall string using default registry paths.
  /// Searches both WOW6432Node (32-bit) and native architecture paths.
  /// </summary>
  /// <param name="applicationName">The name of the application to find.</param>
  /// <param name="preferBundle">If true, prefers Bundle ({GUID}) uninstaller over MSI uninstaller.</param>
  /// <param name="version">Optional version that must match exactly.</param>
  /// <returns>The uninstall string if found, null otherwise.</returns>
  public static string? FindUninstallString(string applicationName, bool preferBundle = false, string? version = null)
  {
    if (string.IsNullOrWhiteSpace(applicationName))
    {
      return null;
    }

    try
    {
      // Check both WOW6432Node (32-bit) and native path
      string[] registryPaths = [UninstallRegistryPathWow6432, UninstallRegistryPath];
      RegistryKey[] hives = [Registry.CurrentUser, Registry.LocalMachine];

      string? msiUninstaller = null;
      string? bundleUninstaller = null;

      foreach (RegistryKey hive in hives)
      {
        foreach (string registryPath in registryPaths)
        {
          string? result = SearchRegistryPath(
            hive,
            registryPath,
            applicationName,
            preferBundle,
            version,
            ref msiUninstaller,
            ref bundleUninstaller);

          if (result != null)
          {
            return result;
          }
        }
      }

      return preferBundle ? bundleUninstaller ?? msiUninstaller : null;
    }
    catch
    {
      // Silently fail - registry access issues are expected in non-admin scenarios
      return null;
    }
  }

  /// <summary>
  /// Finds all uninstall strings matching the application name.
  /// Searches both WOW6432Node (32-bit) and native architecture paths.
  /// </summary>
  /// <param name="applicationName">The name of the application to find.</param>
  /// <param name="preferBundle">If true, prefers Bundle ({GUID}) uninstaller over MSI uninstaller.</param>
  /// <param name="version">Optional version that must match exactly.</param>
  /// <returns>List of matching uninstall strings.</returns>
  public static List<string> FindAllUninstallStrings(string applicationName, bool preferBundle = false, string? version = null)
  {
    if (string.IsNullOrWhiteSpace(applicationName))
    {
      return [];
    }

    try
    {
      // Check both WOW6432Node (32-bit) and native path
      string[] registryPaths = [UninstallRegistryPathWow6432, UninstallRegistryPath];
      RegistryKey[] hives = [Registry.CurrentUser, Registry.LocalMachine];
      List<string> results = [];

      // First pass: collect matching uninstall strings of the preferred type
      foreach (RegistryKey hive in hives)
      {
        foreach (string registryPath in registryPaths)
        {
          SearchRegistryPathByType(
            hive,
            registryPath,
            applicationName,
            version,
            searchForMsi: !preferBundle,
            results);
        }
      }

      // If uninstallers of the preferred type were found, return them
      if (results.Count > 0)
      {
        return results;
      }

      // Second pass: search for uninstallers of the other type
      List<string> secondResults = [];
      foreach (RegistryKey hive in hives)
      {
        foreach (string registryPath in registryPaths)
        {
          SearchRegistryPathByType(
            hive,
            registryPath,
            applicationName,
            version,
            searchForMsi: preferBundle,
            secondResults);
        }
      }

      return secondResults;
    }
    catch
    {
      return [];
    }
  }

  /// <summary>
  /// Gets a value from HKEY_CURRENT_USER registry.
  /// </summary>
  /// <param name="registryPath">Registry key path under HKEY_CURRENT_USER.</param>
  /// <param name="valueName">Name of the value to retrieve.</param>
  /// <param name="defaultValue">Value returned when the path is invalid or the key does not exist.</param>
  /// <returns>Registry value as string, or <paramref name="defaultValue"/> when the key is not found.</returns>
  public static string? GetCurrentUserKeyValue(string registryPath, string? valueName, string? defaultValue)
  {
    if (string.IsNullOrWhiteSpace(registryPath) || valueName is null)
      return defaultValue;

    using RegistryKey? key = Registry.CurrentUser.OpenSubKey(registryPath);
    if (key is null)
      return defaultValue;

    return key.GetValue(valueName)?.ToString();
  }

  /// <summary>
  /// Sets a value under HKEY_CURRENT_USER registry.
  /// </summary>
  /// <param name="registryPath">Registry key path under HKEY_CURRENT_USER.</param>
  /// <param name="valueName">Name of the value to set.</param>
  /// <param name="value">Value to assign.</param>
  /// <returns><c>true</c> when value was set successfully; otherwise <c>false</c>.</returns>
  public static bool SetCurrentUserKeyValue(string registryPath, string valueName, object value)
  {
    if (string.IsNullOrWhiteSpace(registryPath) || string.IsNullOrWhiteSpace(valueName))
      return false;

    using RegistryKey? key = Registry.CurrentUser.CreateSubKey(registryPath, writable: true);
    if (key is null)
      return false;

    key.SetValue(valueName, value);
    return true;
  }

  /// <summary>
  /// Deletes a registry subkey tree from an explicit registry path.
  /// </summary>
  /// <param name="fullRegistryPath">
  /// Full registry path including hive, for example:
  /// <c>HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\MyService</c>.
  /// </param>
  /// <param name="serviceName">
  /// Service name; not used by the deletion itself.
  /// </param>
  /// <returns>Deletion operation result.</returns>
  /// <exception cref="ArgumentException">Thrown when parameters are invalid.</exception>
  public static RegistryOperationResult DeleteServiceRegistryFolder(string fullRegistryPath, string serviceName)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(fullRegistryPath, nameof(fullRegistryPath));

    try
    {
      (RegistryKey hive, string keyPath) = ParseRegistryPath(fullRegistryPath);
      if (!TrySplitKeyPath(keyPath, out string? parentPath, out string? subKeyName))
      {
        return RegistryOperationResult.InvalidPath;
      }

      using RegistryKey? parentKey = hive.OpenSubKey(parentPath!, writable: true);
      if (parentKey is null)
      {
        return RegistryOperationResult.KeyNotFound;
      }

      parentKey.DeleteSubKeyTree(subKeyName!, throwOnMissingSubKey: false);
      return RegistryOperationResult.Deleted;
    }
    catch
    {
      // Registry access can fail for policy/permission reasons
      return RegistryOperationResult.Failed;
    }
  }

  /// <summary>
  /// Checks whether a Windows service is marked for deletion at the next reboot.
  /// </summary>
  /// <param name="serviceName">Service name to check.</param>
  /// <returns><c>true</c> if the service has a DeleteFlag set to 1; otherwise <c>false</c>.</returns>
  public static bool IsServiceMarkedForDeletion(string serviceName)
  {
    try
    {
      string serviceKeyPath = ControlSetServicesPath + serviceName;
      using RegistryKey? key = Registry.LocalMachine.OpenSubKey(serviceKeyPath);
      return key?.GetValue("DeleteFlag") is int flag && flag == 1;
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Splits a registry key path into parent path and subkey name.
  /// </summary>
  /// <param name="keyPath">Absolute key path under the selected hive.</param>
  /// <param name="parentPath">Parent registry path.</param>
  /// <param name="subKeyName">Subkey name to delete.</param>
  /// <returns><c>true</c> when split succeeds; otherwise <c>false</c>.</returns>
  private static bool TrySplitKeyPath(string keyPath, out string? parentPath, out string? subKeyName)
  {
    parentPath = null;
    subKeyName = null;

    if (string.IsNullOrWhiteSpace(keyPath))
    {
      return false;
    }

    int lastSeparatorIndex = keyPath.LastIndexOf('\\');
    if (lastSeparatorIndex <= 0 || lastSeparatorIndex == keyPath.Length - 1)
    {
      return false;
    }

    parentPath = keyPath[..lastSeparatorIndex];
    subKeyName = keyPath[(lastSeparatorIndex + 1)..];
    return true;
  }

  /// <summary>
  /// Searches a single registry path for uninstall strings matching the criteria.
  /// </summary>
  /// <param name="hive">The registry hive to search.</param>
  /// <param name="registryPath">The registry path to search in.</param>
  /// <param name="applicationName">The application name to match.</param>
  /// <param name="preferBundle">Whether to prefer bundle uninstallers.</param>
  /// <param name="version">Optional version that must match exactly.</param>
  /// <param name="msiUninstaller">Reference to store MSI uninstaller.</param>
  /// <param name="bundleUninstaller">Reference to store bundle uninstaller.</param>
  /// <returns>The uninstall string if found with the preferred type, otherwise null.</returns>
  private static string? SearchRegistryPath(
    RegistryKey hive,
    string registryPath,
    string applicationName,
    bool preferBundle,
    string? version,
    ref string? msiUninstaller,
    ref string? bundleUninstaller)
  {
    using RegistryKey? key = hive.OpenSubKey(registryPath);
    if (key == null)
    {
      return null;
    }

    foreach (string subKeyName in key.GetSubKeyNames())
    {
      using RegistryKey? subKey = key.OpenSubKey(subKeyName);
      if (subKey == null)
      {
        continue;
      }

      string? displayName = subKey.GetValue(DisplayNameValue)?.ToString();
      if (string.IsNullOrEmpty(displayName) || !displayName.Equals(applicationName, StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      // Check version if specified
      if (!string.IsNullOrWhiteSpace(version))
      {
        string? displayVersion = subKey.GetValue(DisplayVersionValue)?.ToString();
        if (string.IsNullOrEmpty(displayVersion) || !displayVersion.Equals(version, StringComparison.OrdinalIgnoreCase))
        {
          continue;
        }
      }

      string? uninstallString = subKey.GetValue(UninstallStringValue)?.ToString();
      if (string.IsNullOrEmpty(uninstallString))
      {
        continue;
      }

      // Categorize the uninstaller
      string? result = CategorizeUninstaller(uninstallString, preferBundle, ref msiUninstaller, ref bundleUninstaller);
      if (result != null)
      {
        return result;
      }
    }

    return null;
  }

  /// <summary>
  /// Searches a registry path and collects uninstall strings by type (MSI or Bundle).
  /// </summary>
  /// <param name="hive">The registry hive to search.</param>
  /// <param name="registryPath">The registry path to search in.</param>
  /// <param name="applicationName">The application name to match.</param>
  /// <param name="version">Optional version that must match exactly.</param>
  /// <param name="searchForMsi">True to collect MSI uninstallers, false to collect bundles.</param>
  /// <param name="results">List to add matching uninstall strings to.</param>
  private static void SearchRegistryPathByType(
    RegistryKey hive,
    string registryPath,
    string applicationName,
    string? version,
    bool searchForMsi,
    List<string> results)
  {
    using RegistryKey? key = hive.OpenSubKey(registryPath);
    if (key == null)
    {
      return;
    }

    foreach (string subKeyName in key.GetSubKeyNames())
    {
      using RegistryKey? subKey = key.OpenSubKey(subKeyName);
      if (subKey == null)
      {
        continue;
      }

      string? displayName = subKey.GetValue(DisplayNameValue)?.ToString();
      if (string.IsNullOrEmpty(displayName) || !displayName.Equals(applicationName, StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      // Check version if specified
      if (!string.IsNullOrWhiteSpace(version))
      {
        string? displayVersion = subKey.GetValue(DisplayVersionValue)?.ToString();
        if (string.IsNullOrEmpty(displayVersion) || !displayVersion.Equals(version, StringComparison.OrdinalIgnoreCase))
        {
          continue;
        }
      }

      string? uninstallString = subKey.GetValue(UninstallStringValue)?.ToString();
      if (string.IsNullOrEmpty(uninstallString))
      {
        continue;
      }

      bool isMsi = uninstallString.Contains("MsiExec.exe", StringComparison.OrdinalIgnoreCase);
      if ((searchForMsi && isMsi) || (!searchForMsi && !isMsi))
      {
        if (!results.Contains(uninstallString))
        {
          results.Add(uninstallString);
        }
      }
    }
  }

  /// <summary>
  /// Categorizes an uninstall string and returns it if it matches the preference.
  /// </summary>
  /// <param name="uninstallString">The uninstall string to categorize.</param>
  /// <param name="preferBundle">Whether bundle uninstallers are preferred.</param>
  /// <param name="msiUninstaller">Reference to current MSI uninstaller.</param>
  /// <param name="bundleUninstaller">Reference to current bundle uninstaller.</param>
  /// <returns>The uninstall string if it matches the preference, otherwise null.</returns>
  private static string? CategorizeUninstaller(
    string uninstallString,
    bool preferBundle,
    ref string? msiUninstaller,
    ref string? bundleUninstaller)
  {
    bool isMsi = uninstallString.Contains("MsiExec.exe", StringComparison.OrdinalIgnoreCase);

    if (isMsi)
    {
      msiUninstaller ??= uninstallString;
    }
    else
    {
      bundleUninstaller ??= uninstallString;
    }

    // If we found our preferred type, return immediately
    if (!preferBundle)
    {
      // Return first found uninstaller
      return uninstallString;
    }

    // Return bundle if preferred and found, otherwise wait for more discoveries
    return bundleUninstaller != null ? bundleUninstaller : null;
  }
}
