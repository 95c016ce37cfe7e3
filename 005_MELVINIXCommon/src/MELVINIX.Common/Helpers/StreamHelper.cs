using System;
using System.IO;

namespace MELVINIX.Common.Helpers;

public static class StreamHelper
{
  public static void VerifyFileSize(string filePath, long? expectedSize, long actualSize)
  {
    // Validate actual file size matches expected size from manifest
    if (expectedSize.HasValue && actualSize != expectedSize.Value)
    {
      throw new InvalidOperationException($"File size mismatch: actual ({actualSize:N0} bytes) does not match expected ({expectedSize.Value:N0} bytes)");
    }

    // Validate file exists and size matches actual bytes written
    var fileInfo = new FileInfo(filePath);
    if (!fileInfo.Exists || fileInfo.Length != actualSize)
    {
      throw new InvalidOperationException($"File verification failed for: {filePath}");
    }
  }
}
