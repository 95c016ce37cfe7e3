using System;
using System.IO;

namespace MELVINIX.Common.Helpers;

/// <summary>
/// Helper class for parsing uninstall strings from Windows registry.
/// </summary>
public static class UninstallStringParser
{
  /// <summary>
  /// Parses an uninstall string and extracts the executable path.
  /// </summary>
  /// <param name="uninstallString">The uninstall string from registry.</param>
  /// <returns>The extracted executable path.</returns>
  public static string ParseExecutablePath(string uninstallString)
  {
    if (string.IsNullOrWhiteSpace(uninstallString))
    {
      return string.Empty;
    }

    uninstallString = uninstallString.Trim();

    // Handle quoted paths (e.g., "C:\Path\To\Uninstall.exe" /args)
    if (uninstallString.StartsWith('"'))
    {
      int endQuote = uninstallString.IndexOf("\"", 1, StringComparison.Ordinal);
      if (endQuote > 0)
      {
        return uninstallString.Substring(1, endQuote - 1);
      }
    }

    // Handle MsiExec.exe (e.g., MsiExec.exe /x {GUID})
    if (uninstallString.StartsWith("MsiExec", StringComparison.OrdinalIgnoreCase))
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
    }

    // For other cases, take the first space-separated token as the executable
    int firstSpaceIndex = uninstallString.IndexOf(' ');
    return firstSpaceIndex > 0
      ? uninstallString.Substring(0, firstSpaceIndex).Trim()
      : uninstallString;
  }

  /// <summary>
  /// Parses an uninstall string and extracts arguments.
  /// </summary>
  /// <param name="uninstallString">The uninstall string from registry.</param>
  /// <returns>Array of parsed arguments.</returns>
  public static string[] ParseArguments(string uninstallString)
  {
    if (string.IsNullOrWhiteSpace(uninstallString))
    {
      return [];
    }

    uninstallString = uninstallString.Trim();

    // Handle quoted paths (e.g., "C:\Path\To\Uninstall.exe" /args)
    if (uninstallString.StartsWith('"'))
    {
      int endQuote = uninstallString.IndexOf("\"", 1, StringComparison.Ordinal);
      if (endQuote > 0 && endQuote < uninstallString.Length - 1)
      {
        string args = uninstallString[(endQuote + 1)..].Trim();
        return string.IsNullOrEmpty(args) ? [] : args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
      }

      return [];
    }

    // Handle MsiExec.exe (e.g., MsiExec.exe /x {GUID})
    if (uninstallString.StartsWith("MsiExec", StringComparison.OrdinalIgnoreCase))
    {
      int firstSpaceIndex = uninstallString.IndexOf(' ');
      if (firstSpaceIndex > 0 && firstSpaceIndex < uninstallString.Length - 1)
      {
        string args = uninstallString[(firstSpaceIndex + 1)..].Trim();
        return string.IsNullOrEmpty(args) ? [] : args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
      }
      return [];
    }

    // For other cases, everything after the first space is the arguments
    int firstSpace = uninstallString.IndexOf(' ');
    if (firstSpace > 0 && firstSpace < uninstallString.Length - 1)
    {
      string args = uninstallString[(firstSpace + 1)..].Trim();
      return string.IsNullOrEmpty(args) ? [] : args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    return [];
  }
}
