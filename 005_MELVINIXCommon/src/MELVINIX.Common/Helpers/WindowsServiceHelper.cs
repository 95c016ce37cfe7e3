using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using MELVINIX.Common.Interop;
using Serilog;

namespace MELVINIX.Common.Helpers;

public static class WindowsServiceHelper
{
  private const int ServiceRunningStatusWaitAttempts = 15;
  private const int ErrorServiceAlreadyRunning = 1056;
  private const string ServiceKeyPath = @"SYSTEM\CurrentControlSet\Services\";

  /// <summary>
  /// Gets the ImagePath value from the service registry key.
  /// </summary>
  /// <param name="serviceNameOrDisplayName">Service name or display name.</param>
  /// <returns>The resolved executable path to the service, or null if not found or accessible.</returns>
  /// <remarks>
  /// Uses ServiceController first to resolve a display name into the service name,
  /// then opens the canonical registry key: HKLM\SYSTEM\CurrentControlSet\Services\{ServiceName}.
  /// </remarks>
  public static string? GetServiceImagePath(string serviceNameOrDisplayName)
  {
    if (string.IsNullOrWhiteSpace(serviceNameOrDisplayName))
    {
      return null;
    }

    try
    {
      // First, try to resolve using ServiceController to handle display names
      string serviceName = serviceNameOrDisplayName;
      try
      {
        using var sc = new ServiceController(serviceNameOrDisplayName);
        serviceName = sc.ServiceName; // This gives us the actual service name
      }
      catch
      {
        // If ServiceController fails, assume it's already a service name
        serviceName = serviceNameOrDisplayName;
      }

      // Open the registry key using the proper service registry path
      using var serviceKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ServiceKeyPath + serviceName);
      if (serviceKey != null)
      {
        // The ImagePath value contains the full path to the driver or service executable
        string? imagePath = serviceKey.GetValue("ImagePath") as string;
        if (!string.IsNullOrWhiteSpace(imagePath))
        {
          return ParseServiceImagePath(imagePath);
        }
      }
    }
    catch (Exception)
    {
      // Service not found or registry access failed - this can happen in restricted environments
      // or if the service name is not registered
    }

    return null;
  }

  /// <summary>
  /// Parses the ImagePath registry value to extract the actual executable path.
  /// </summary>
  /// <param name="imagePath">The ImagePath value from the service registry key.</param>
  /// <returns>The executable path, or null if parsing fails.</returns>
  /// <remarks>
  /// ImagePath can have various formats:
  /// - Simple path: C:\Windows\System32\driver.sys
  /// - SystemRoot prefix: \SystemRoot\System32\driver.sys
  /// - With arguments: "C:\Program Files\Service.exe" -service
  /// </remarks>
  private static string? ParseServiceImagePath(string imagePath)
  {
    if (string.IsNullOrWhiteSpace(imagePath))
    {
      return null;
    }

    try
    {
      // Expand environment variables (e.g., %SystemRoot%)
      imagePath = Environment.ExpandEnvironmentVariables(imagePath);

      // Normalize NT path prefixes such as \??\ and \\?\
      imagePath = NormalizeImagePath(imagePath)!;

      // Extract path from quoted strings (e.g., "C:\Program Files\Service.exe" -arg)
      if (imagePath.StartsWith("\""))
      {
        int endQuote = imagePath.IndexOf('"', 1);
        if (endQuote > 0)
        {
          return imagePath.Substring(1, endQuote - 1);
        }
      }

      // For unquoted paths, split on whitespace and take the first part
      var parts = imagePath.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (parts.Length > 0)
      {
        return parts[0];
      }

      return null;
    }
    catch (Exception)
    {
      return null;
    }
  }

  public static bool WaitUntil(Func<bool> condition, int maxRetryCount)
  {
    var attempts = 0;
    while (attempts < maxRetryCount && condition.Invoke())
    {
      attempts++;
      Thread.Sleep(1000); // Wait for 1 second before retrying
    }

    return attempts < maxRetryCount;
  }

  public static bool StartService(string serviceName, bool waitForStart = true)
  {
    string? driverPath = GetServiceImagePath(serviceName);
    Log.Information("Driver source location for installation: " + driverPath);

    IntPtr serviceControlManagerHandle = OpenServiceControlManager();
    bool success = false;

    try
    {
      IntPtr serviceHandle = NativeMethods.OpenService(serviceControlManagerHandle, serviceName,
        NativeMethods.ServiceAccessRights.AllAccess);
      if (serviceHandle == IntPtr.Zero)
      {
        serviceHandle = CreateService(serviceControlManagerHandle, serviceName, driverPath!);
      }

      try
      {
        int lastWin32Error;

        if (!NativeMethods.StartService(serviceHandle, 0, null!))
        {
          lastWin32Error = Marshal.GetLastWin32Error();
          if (lastWin32Error != ErrorServiceAlreadyRunning)
          {
            Log.Error($"Error when starting the driver service: {lastWin32Error}");
            throw new Win32Exception(lastWin32Error);
          }
        }

        NativeMethods.ServiceStatus status = new NativeMethods.ServiceStatus();
        WaitUntil(() => waitForStart && NativeMethods.QueryServiceStatus(serviceHandle, status) && status.dwCurrentState != NativeMethods.ServiceState.Running,
          ServiceRunningStatusWaitAttempts);

        if (status.dwCurrentState == NativeMethods.ServiceState.Running)
        {
          success = true;
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex.ToString());
        success = false;
      }
      finally
      {
        NativeMethods.CloseServiceHandle(serviceHandle);
      }
    }
    catch (Exception ex)
    {
      Log.Error(ex.ToString());
    }
    finally
    {
      NativeMethods.CloseServiceHandle(serviceControlManagerHandle);
    }

    return success;
  }

  public static IntPtr OpenServiceControlManager()
  {
    // Opening the service control manager
    IntPtr scManager = NativeMethods.OpenSCManager(null!, null!, NativeMethods.ScmAccessRights.AllAccess);
    if (scManager == IntPtr.Zero)
    {
      int lastWin32Error = Marshal.GetLastWin32Error();
      Log.Error($"Error when trying to access to the service control manager: {lastWin32Error}");
      throw new Win32Exception(lastWin32Error);
    }

    return scManager;
  }

  public static IntPtr CreateService(IntPtr scm, string serviceName, string driverPath)
  {
    IntPtr serviceHandle = NativeMethods.CreateService(scm,
      serviceName,
      serviceName,
      NativeMethods.ServiceAccessRights.AllAccess,
      NativeMethods.ServiceType.KernelDriver,
      NativeMethods.ServiceStartType.System,
      NativeMethods.ServiceError.Normal,
      driverPath,
      "PNP_TDI",
      IntPtr.Zero, // no tag identifier
      null!,
      null!,
      null!);

    if (serviceHandle == IntPtr.Zero)
    {
      int lastWin32Error = Marshal.GetLastWin32Error();
      Log.Error($"Error when trying to create service from path {driverPath}: {lastWin32Error}");
      throw new Win32Exception(lastWin32Error);
    }

    if (!NativeMethods.ChangeServiceConfig(serviceHandle,
      NativeMethods.ServiceType.NoChange,
      NativeMethods.ServiceStartType.NoChange,
      NativeMethods.ServiceError.NoChange,
      driverPath,
      IntPtr.Zero,
      IntPtr.Zero,
      IntPtr.Zero,
      IntPtr.Zero,
      IntPtr.Zero,
      IntPtr.Zero))
    {
      int lastWin32Error = Marshal.GetLastWin32Error();
      Log.Error($"Error when trying to change service config with path {driverPath}: {lastWin32Error}");
      throw new Win32Exception(lastWin32Error);
    }

    return serviceHandle;
  }

  /// <summary>
  /// Removes NT path prefixes (\??\ and \\?\) that may appear in service ImagePath entries.
  /// </summary>
  /// <param name="imagePath">Raw ImagePath value from service registry.</param>
  /// <returns>ImagePath with known NT prefixes removed.</returns>
  public static string? NormalizeImagePath(string imagePath)
  {
    if (string.IsNullOrWhiteSpace(imagePath))
    {
      return imagePath;
    }

    string normalizedPath = imagePath.Trim();

    if (normalizedPath.StartsWith(@"\??\", StringComparison.Ordinal) ||
        normalizedPath.StartsWith(@"\\?\", StringComparison.Ordinal))
    {
      return normalizedPath[4..];
    }

    return normalizedPath;
  }
}
