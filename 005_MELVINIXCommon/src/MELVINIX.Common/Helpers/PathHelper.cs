using System;
using System.Diagnostics;
using System.IO;

namespace MELVINIX.Common.Helpers;

public static class PathHelper
{
  /// <summary>
  /// Directory of the running application (safe for single-file publishing).
  /// </summary>
  public static string GetApplicationDirectory() => AppContext.BaseDirectory;

  /// <summary>
  /// Directory of the application's assemblies (Assembly.Location is empty in a single-file app).
  /// </summary>
  public static string GetExecutingAssemblyDirectorySingleFileSafe() => AppContext.BaseDirectory;

  /// <summary>
  /// Full path of the running executable.
  /// </summary>
  public static string GetApplicationFilePath() =>
    Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
}
