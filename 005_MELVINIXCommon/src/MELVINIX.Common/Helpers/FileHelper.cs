using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace MELVINIX.Common.Helpers;

public static class FileHelper
{
  /// <summary>
  /// Gets a file name that is safe to save under a local folder from the last segment of a download URL;
  /// when the URL holds none, the fallback name plus the extension is used.
  /// </summary>
  public static string GetSecureFileNameFromUrl(this string url, string fallbackName, string extension, ILogger logger)
  {
    if (FileSystemHelper.TryGetFileNameFromUrl(url, out var fileName) && fileName != "." && fileName != "..")
    {
      return fileName;
    }

    logger?.LogWarning("No valid file name in the download URL {Url}; using {FallbackName}{Extension}", url, fallbackName, extension);
    return fallbackName + extension;
  }

  /// <summary>
  /// Deletes the file if it exists; a failure is logged, not thrown.
  /// </summary>
  public static void CleanupFile(this string filePath, ILogger logger)
  {
    try
    {
      if (File.Exists(filePath))
      {
        File.Delete(filePath);
      }
    }
    catch (Exception ex)
    {
      logger?.LogWarning(ex, "Unable to delete the file {FilePath}", filePath);
    }
  }
}
