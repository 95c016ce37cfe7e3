using System;
using System.Diagnostics;
using System.IO;

namespace MELVINIX.Common.Helpers;

public static class FileSystemHelper
{
  /// <summary>
  /// Gets the last segment of an absolute http(s) URL as a file name.
  /// </summary>
  public static bool TryGetFileNameFromUrl(string url, out string fileName)
  {
    fileName = string.Empty;
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
        (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
    {
      return false;
    }

    fileName = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
    return !string.IsNullOrWhiteSpace(fileName) && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
  }

  public static string? GetFileVersion(string filePath) =>
    File.Exists(filePath) ? FileVersionInfo.GetVersionInfo(filePath).FileVersion : null;

  public static string? GetDirectoryName(string filePath) =>
    string.IsNullOrWhiteSpace(filePath) ? null : Path.GetDirectoryName(filePath);
}
