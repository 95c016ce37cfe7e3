using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace MELVINIX.Common.Helpers;

public static class ProcessUtils
{
  private const string ExeExtension = ".exe";

  /// <summary>
  /// Process names are looked up without the ".exe" extension, whichever form the caller passes.
  /// </summary>
  private static string ToProcessName(string name) =>
    name.EndsWith(ExeExtension, StringComparison.OrdinalIgnoreCase) ? name[..^ExeExtension.Length] : name;

  public static bool IsProcessRunning(string processName)
  {
    var processes = Process.GetProcessesByName(ToProcessName(processName));
    foreach (var process in processes)
    {
      process.Dispose();
    }

    return processes.Length > 0;
  }

  public static Process CreateProcess(string fileName, string arguments, bool useShellExecute = false, bool createNoWindow = true,
    bool redirectOutput = false, string workingDirectory = null, bool runAsAdmin = false)
  {
    var startInfo = new ProcessStartInfo(fileName, arguments ?? string.Empty)
    {
      UseShellExecute = useShellExecute,
      CreateNoWindow = createNoWindow,
      RedirectStandardOutput = redirectOutput,
      RedirectStandardError = redirectOutput,
      WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(fileName) ?? string.Empty
    };

    if (runAsAdmin && useShellExecute)
    {
      startInfo.Verb = "runas";
    }

    return new Process { StartInfo = startInfo };
  }

  public static void KillByName(string processName)
  {
    foreach (var process in Process.GetProcessesByName(ToProcessName(processName)))
    {
      using (process)
      {
        try
        {
          process.Kill(true);
        }
        catch (Exception ex)
        {
          Log.Warning(ex, "Failed to kill process {ProcessName} ({ProcessId})", processName, process.Id);
        }
      }
    }
  }

  public static async Task KillByNameAsync(string processName)
  {
    foreach (var process in Process.GetProcessesByName(ToProcessName(processName)))
    {
      using (process)
      {
        try
        {
          process.Kill(true);
          await process.WaitForExitAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
          Log.Warning(ex, "Failed to kill process {ProcessName} ({ProcessId})", processName, process.Id);
        }
      }
    }
  }

  /// <summary>
  /// Opens a URL or a document with the shell's default handler.
  /// </summary>
  public static void LaunchUrl(string url) => SafeStart(url);

  public static bool SafeStart(string fileName)
  {
    try
    {
      using var process = Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
      return true;
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Failed to start {FileName}", fileName);
      return false;
    }
  }

  /// <summary>
  /// Starts a process and waits for it to exit.
  /// </summary>
  /// <returns>The exit code of the process.</returns>
  /// <exception cref="TimeoutException">The process did not exit within <paramref name="timeoutMilliseconds"/>.</exception>
  public static async Task<int> StartProcessAsync(string fileName, string arguments = null, bool useShellExecute = false,
    int timeoutMilliseconds = Timeout.Infinite, bool runAsAdmin = false, bool createNoWindow = false)
  {
    using var process = CreateProcess(fileName, arguments, useShellExecute, createNoWindow, runAsAdmin: runAsAdmin);
    process.Start();

    using var cts = new CancellationTokenSource(timeoutMilliseconds);
    try
    {
      await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
      throw new TimeoutException($"Process {fileName} did not exit within {timeoutMilliseconds} ms");
    }

    return process.ExitCode;
  }
}
