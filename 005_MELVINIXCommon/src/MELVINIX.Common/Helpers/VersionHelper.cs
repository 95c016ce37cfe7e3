using System;
using MELVINIX.Common.Extensions;

namespace MELVINIX.Common.Helpers;

/// <summary>
/// Helper class for version comparison and validation operations.
/// </summary>
public static class VersionHelper
{
  /// <summary>
  /// Checks if the major, minor, and patch versions of two version strings are equal.
  /// </summary>
  /// <param name="version1">First version string (e.g., "1.0.0.0").</param>
  /// <param name="version2">Second version string (e.g., "1.0.0.1").</param>
  /// <returns>True if major.minor.patch versions are equal; otherwise false.</returns>
  public static bool DoMajorMinorPatchMatch(string version1, string version2)
  {
    if (string.IsNullOrWhiteSpace(version1) || string.IsNullOrWhiteSpace(version2))
    {
      return false;
    }

    try
    {
      string[] parts1 = version1.Split('.');
      string[] parts2 = version2.Split('.');

      if (parts1.Length < 3 || parts2.Length < 3)
      {
        return false;
      }

      return parts1[0] == parts2[0] && parts1[1] == parts2[1] && parts1[2] == parts2[2];
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Checks if a version string represents a version higher or equal to a target version (ignoring revision).
  /// </summary>
  /// <param name="version1">Version string to check (e.g., "1.0.5.2").</param>
  /// <param name="version2">Target version string (e.g., "1.0.0.0").</param>
  /// <returns>True if version1 >= version2 (ignoring revision); otherwise false.</returns>
  public static bool IsVersionGreaterOrEqual(string version1, string version2)
  {
    if (string.IsNullOrWhiteSpace(version1) || string.IsNullOrWhiteSpace(version2))
    {
      return false;
    }

    try
    {
      Version v1 = new(version1);
      Version v2 = new(version2);

      // Compare Major.Minor.Build, ignoring Revision
      Version v1WithoutRevision = v1.WithoutRevision();
      Version v2WithoutRevision = v2.WithoutRevision();

      return v1WithoutRevision >= v2WithoutRevision;
    }
    catch
    {
      return false;
    }
  }
}
