using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using MELVINIX.Common.Enums;

namespace MELVINIX.Common.Helpers;

/// <summary>
/// Provides helper functions for interacting with Windows services.
/// </summary>
public static class ServiceHelper
{
  /// <summary>
  /// Stops a Windows service by its name and waits until it is fully stopped.
  /// </summary>
  /// <param name="serviceName">The name of the service to stop.</param>
  /// <param name="timeoutSeconds">The maximum amount of time, in seconds, to wait for the service to reach the stopped state. Defaults to 5 seconds.</param>
  /// <returns>A <see cref="ServiceStatus"/> value indicating the final outcome.</returns>
  public static ServiceStatus StopService(string serviceName, int timeoutSeconds = 5)
  {
    if (string.IsNullOrWhiteSpace(serviceName))
    {
      throw new ArgumentException("Service name cannot be null or empty.", nameof(serviceName));
    }

    try
    {
      using ServiceController sc = new(serviceName);

      // If service is already stopped, consider it a success
      if (sc.Status == ServiceControllerStatus.Stopped)
      {
        return ServiceStatus.Stopped;
      }

      // If service is stopping, just wait for it to complete
      if (sc.Status == ServiceControllerStatus.StopPending)
      {
        if (WaitForService(sc, ServiceControllerStatus.Stopped, timeoutSeconds))
          return ServiceStatus.Stopped;
        return ServiceStatus.TimeOut;
      }

      // Otherwise, attempt to stop the service
      sc.Stop();
      if (WaitForService(sc, ServiceControllerStatus.Stopped, timeoutSeconds))
        return ServiceStatus.Stopped;
      return ServiceStatus.TimeOut;
    }
    catch (InvalidOperationException)
    {
      return ServiceStatus.NotFound;
    }
  }

  public static async Task<bool> ServiceExistsAsync(string serviceName, CancellationToken cancellationToken = default)
  {
    if (string.IsNullOrEmpty(serviceName))
      return false;

    return await Task.Run(() =>
    {
      try
      {
        cancellationToken.ThrowIfCancellationRequested();
        using var serviceController = new ServiceController(serviceName);
        _ = serviceController.Status;
        return true;
      }
      catch (InvalidOperationException)
      {
        return false;
      }
      catch
      {
        return false; // Any other exception means we can't verify existence
      }
    }, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// Starts a Windows service by its name and optionally waits until it is fully running.
  /// </summary>
  /// <param name="serviceName">The name of the service to start.</param>
  /// <param name="timeoutSeconds">How long to wait for the service to reach the running state, in seconds.</param>
  /// <returns>A <see cref="ServiceStatus"/> value indicating the final outcome.</returns>
  public static ServiceStatus StartService(string serviceName, int timeoutSeconds = 5)
    {
    if (string.IsNullOrWhiteSpace(serviceName))
      throw new ArgumentException("Service name cannot be null or empty.", nameof(serviceName));

    try
      {
      using ServiceController sc = new(serviceName);

      // Check if the service is disabled
      if (sc.StartType == ServiceStartMode.Disabled)
        {
        return ServiceStatus.Disabled;
        }

      // Check if the service is already running
      if (sc.Status == ServiceControllerStatus.Running)
        {
        return ServiceStatus.AlreadyRunning;
        }

      // If service is starting, wait for it to complete
      if (sc.Status == ServiceControllerStatus.StartPending)
        {
        if (WaitForService(sc, ServiceControllerStatus.Running, timeoutSeconds))
          return ServiceStatus.Started;
        return ServiceStatus.TimeOut;
        }

      // Otherwise, attempt to start the service
      sc.Start();
      if (WaitForService(sc, ServiceControllerStatus.Running, timeoutSeconds))
        return ServiceStatus.Started;
      return ServiceStatus.TimeOut;
      }
    catch (InvalidOperationException)
      {
      return ServiceStatus.NotFound;
      }
    catch (Exception)
      {
      return ServiceStatus.Failed;
      }
    }

  /// <summary>
  /// Waits for a service to reach a desired status with timeout.
  /// </summary>
  /// <param name="service">The service controller to monitor.</param>
  /// <param name="desiredStatus">The status to wait for.</param>
  /// <param name="timeoutSeconds">Maximum time to wait in seconds.</param>
  /// <returns>True if the service reached the desired status, false if it timed out.</returns>
  private static bool WaitForService(ServiceController service, ServiceControllerStatus desiredStatus, int timeoutSeconds)
    {
    try
      {
      service.WaitForStatus(desiredStatus, TimeSpan.FromSeconds(timeoutSeconds));
      return service.Status == desiredStatus;
      }
    catch (System.ServiceProcess.TimeoutException)
      {
      return false;
      }
    }
}
