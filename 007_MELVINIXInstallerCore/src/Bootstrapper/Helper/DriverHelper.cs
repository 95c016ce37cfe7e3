/*
 * Wraps the Win32 service control manager and the services registry key for kernel driver
 * services. Methods that talk to the SCM open and close their own handle, except CreateService.
 * CreateService works on the caller's SCM handle and returns a service handle the caller must
 * close. StartService and RemoveService poll service state through WaitUntil at one-second
 * intervals. The conflict and location checks compare the service's registry ImagePath against
 * install paths. Most methods log errors and return false or empty. OpenServiceControlManager and
 * CreateService instead throw Win32Exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using static WixSharp.Extensions;

namespace Bootstrapper.Helper
{
    /// <summary>
    /// Driver Helpers
    /// </summary>
    public static class DriverHelper
    {
        // 1 second interval x 15 sec wait before giving up
        private const int ServiceStopStatusWaitAttempts = 15;
        private const int ServiceRunningStatusWaitAttempts = 15;

        /// <summary>
        /// Sleeps one second per round while the condition stays true, for at most maxRetryCount
        /// rounds, and returns true if the condition turned false in time. With 15 rounds and a
        /// condition that is true three times, it sleeps 3 s and returns true. If the condition
        /// never turns false, it sleeps 15 s and returns false; the count is checked first, so the
        /// condition is not evaluated after the last sleep.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int maxRetryCount)
        {
            int currentWaitRetryCount = 0;

            while(currentWaitRetryCount < maxRetryCount && condition())
            {
                currentWaitRetryCount++;
                Thread.Sleep(millisecondsTimeout: 1000);
            }

            return currentWaitRetryCount < maxRetryCount;
        }

        public static bool IsServiceRunning(string serviceName, Session session)
        {
            bool serviceRunning = false;
            IntPtr sch = IntPtr.Zero;
            NativeMethods.ServiceStatus status = new NativeMethods.ServiceStatus();
            try
            {
                sch = OpenServiceControlManager(session);
                // Requests full access just to query status; a service that cannot be opened
                // counts as not running.
                IntPtr svc = NativeMethods.OpenService(sch, serviceName, NativeMethods.ServiceAccessRights.AllAccess);
                if (svc != IntPtr.Zero)
                {
                    // Check whether service is running.
                    serviceRunning = NativeMethods.QueryServiceStatus(svc, status) && status.dwCurrentState == NativeMethods.ServiceState.Running;
                    NativeMethods.CloseServiceHandle(svc);
                }
            }
            catch(Exception ex)
            {
                session.Log("Error while checking the service state. " + ex.ToString());
            }

            if (sch != IntPtr.Zero)
            {
                NativeMethods.CloseServiceHandle(sch);
            }

            session.Log($"IsServiceRunning = {serviceRunning}; Current state of {serviceName} service = {status.dwCurrentState}");

            return serviceRunning;
        }

        public static IntPtr OpenServiceControlManager(Session session)
        {
            // Null machine and database names open the active services database on the local
            // machine. The caller owns the returned handle and must close it with
            // CloseServiceHandle.
            IntPtr scm = NativeMethods.OpenSCManager(null, null, NativeMethods.ScmAccessRights.AllAccess);
            if (scm == IntPtr.Zero)
            {
                int lastError = Marshal.GetLastWin32Error();
                session.Log($"Error when trying to access to the service control manager: {lastError}");
                throw new System.ComponentModel.Win32Exception(lastError);
            }

            return scm;
        }

        public static bool StartService(string driverPath, string serviceName, Session session, bool waitForStart = true)
        {
            session.Log("Driver source location for installation: " + driverPath);
            // Opened before the try block, so a failure to reach the SCM throws to the caller
            // instead of being logged.
            IntPtr scm = OpenServiceControlManager(session);

            bool serviceStarted = false;
            try
            {
                IntPtr svc = NativeMethods.OpenService(scm, serviceName, NativeMethods.ServiceAccessRights.AllAccess);
                if(svc == IntPtr.Zero)
                {
                    // A missing service is created from driverPath. A creation failure throws, and
                    // the outer catch logs it, so the method returns false.
                    svc = CreateService(scm, serviceName, driverPath, session);
                }

                try
                {
                    if (!NativeMethods.StartService(svc, 0, null))
                    {
                        int lastError = Marshal.GetLastWin32Error();
                        // An already running service counts as a successful start.
                        if (lastError != NativeMethods.ERROR_SERVICE_ALREADY_RUNNING)
                        {
                            session.Log($"Error when starting the driver service: {lastError}");
                            throw new System.ComponentModel.Win32Exception(lastError);
                        }
                    }

                    NativeMethods.ServiceStatus serviceStatus = new NativeMethods.ServiceStatus();
                    // The lambda fills serviceStatus as it polls, so the check below sees the last
                    // queried state. Waiting stops once the service is Running or a query fails,
                    // after 15 seconds at most. With waitForStart false, nothing is queried and
                    // there is no wait.
                    WaitUntil(() => waitForStart && NativeMethods.QueryServiceStatus(svc, serviceStatus) && serviceStatus.dwCurrentState != NativeMethods.ServiceState.Running, ServiceRunningStatusWaitAttempts);

                    if (serviceStatus.dwCurrentState == NativeMethods.ServiceState.Running)
                    {
                        serviceStarted = true;
                    }
                }
                catch (Exception e)
                {
                    session.Log(e.ToString());
                }
                finally
                {
                    NativeMethods.CloseServiceHandle(svc);
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }
            finally
            {
                NativeMethods.CloseServiceHandle(scm);
            }

            return serviceStarted;
        }

        /// <summary>
        /// Sends Stop, waits up to 15 seconds for Stopped when waitForStop is set, then deletes the
        /// service whether or not it stopped. A service that cannot be opened is ignored, but an
        /// SCM failure throws to the caller because it happens before the try.
        /// </summary>
        public static void RemoveService(bool waitForStop, string serviceName, Session session)
        {
            IntPtr scm = OpenServiceControlManager(session);

            try
            {
                IntPtr svc = NativeMethods.OpenService(scm, serviceName, NativeMethods.ServiceAccessRights.AllAccess);
                if(svc == IntPtr.Zero)
                {
                    return;
                }

                try
                {
                    NativeMethods.ServiceStatus serviceStatus = new NativeMethods.ServiceStatus();
                    // The stop request's result is not checked; deletion goes ahead even if the
                    // service was already stopped or refused.
                    NativeMethods.ControlService(svc, NativeMethods.ServiceControl.Stop, serviceStatus);
                    WaitUntil(() => waitForStop && NativeMethods.QueryServiceStatus(svc, serviceStatus) && serviceStatus.dwCurrentState != NativeMethods.ServiceState.Stopped , ServiceStopStatusWaitAttempts);

                    // DeleteService only marks the service for deletion; the system removes it
                    // once all handles to it are closed.
                    if (!NativeMethods.DeleteService(svc))
                    {
                        session.Log($"Error when trying to delete the driver service: {Marshal.GetLastWin32Error()}");
                    }
                    else
                    {
                        session.Log($"Existing driver service stopped and removed successfully. Current service status: {serviceStatus.dwCurrentState}");
                    }
                }
                catch (Exception e)
                {
                    session.Log(e.ToString());
                }
                finally
                {
                    NativeMethods.CloseServiceHandle(svc);
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }
            finally
            {
                NativeMethods.CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Reports a conflict only when the service has an image path, is running, and that path
        /// does not contain APP_FOLDER (compared without case). For example, a running service
        /// under "C:\Other" while APP_FOLDER is "C:\Program Files\App" conflicts, but a stopped one
        /// does not. Errors give false.
        /// </summary>
        public static bool IsAnyConflictingDriverServiceActive(string serviceName, Session session)
        {
            bool isConflictingDriverServiceActive = false;
            try
            {
                var isServiceRunning = false;
                var installDir = session.Property("APP_FOLDER");
                var imagePath = GetServiceImagePath(serviceName, session);

                if(!string.IsNullOrWhiteSpace(imagePath))
                {
                    // The assignment inside the condition keeps the running state for the log
                    // below. With no image path, the service is never queried and the value stays
                    // false.
                    isConflictingDriverServiceActive = (isServiceRunning = IsServiceRunning(serviceName, session)) 
                        && imagePath.IndexOf(installDir, StringComparison.OrdinalIgnoreCase) < 0;
                }

                session.Log($"IsAnyConflictingDriverServiceActive : {isConflictingDriverServiceActive}\r\n" +
                               $"                               Service Name = {serviceName}\r\n" +
                               $"                               Image Path = {imagePath}\r\n" +
                               $"                               Service running? = {isServiceRunning}");
            }
            catch(Exception ex)
            {
                session.Log("Error while checking for a conflicting driver." + ex.ToString());
            }

            return isConflictingDriverServiceActive; 
        }
        
        /// <summary>
        /// Uses an ordinal, case-sensitive substring test, so text in front of the path within
        /// ImagePath still matches. For example, "\??\C:\App\Drivers\x64\netfilter.sys" contains
        /// "C:\App\Drivers\x64\netfilter.sys". A missing key or value yields false.
        /// </summary>
        public static bool IsDriverInstalledFromAppLocation(string serviceName, string driverPath, Session session)
        {
            bool isDriverFromAppLoc = false;

            var imagePath = string.Empty;
            try
            {
                imagePath = GetServiceImagePath(serviceName, session);
                isDriverFromAppLoc = imagePath?.Contains(driverPath) ?? false;
            }
            catch(Exception ex)
            {
                session.Log("Error while checking the service is installed from app location or not." + ex.ToString());
            }

            session.Log($"IsDriverInstalledFromAppLocation: {isDriverFromAppLoc}\r\n" +
                           $"                           Service Name = {serviceName}\r\n" +
                           $"                           Driver Path = {driverPath}\r\n" +
                           $"                           Image Path = {imagePath}");

            return isDriverFromAppLoc;
        }

        /// <summary>
        /// Registers driverPath as a kernel driver that starts at system start, with normal error
        /// control, in the PNP_TDI load order group. serviceName serves as both the service name
        /// and the display name.
        /// </summary>
        public static IntPtr CreateService(IntPtr scm, string serviceName, string driverPath, Session session)
        {
            IntPtr svc = NativeMethods.CreateService(scm,
                serviceName, serviceName,
                NativeMethods.ServiceAccessRights.AllAccess,
                NativeMethods.ServiceType.KernelDriver,
                NativeMethods.ServiceStartType.System,
                NativeMethods.ServiceError.Normal,
                driverPath,
                "PNP_TDI",
                IntPtr.Zero,
                null,
                null,
                null);

            if (svc == IntPtr.Zero)
            {
                int lastError = Marshal.GetLastWin32Error();
                session.Log($"Error when trying to create service from path {driverPath}: {lastError}");
                throw new System.ComponentModel.Win32Exception(lastError);
            }

            // Make service autostart
            if (!NativeMethods.ChangeServiceConfig(svc,
                NativeMethods.ServiceType.NoChange, NativeMethods.ServiceStartType.NoChange, NativeMethods.ServiceError.NoChange,
                driverPath, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
            {
                // Only the binary path is supplied again, while type, start type and error control
                // are NoChange. A failure here throws after the service has already been created.
                int lastError = Marshal.GetLastWin32Error();
                session.Log($"Error when trying to change service config with path {driverPath}: {lastError}");
                throw new System.ComponentModel.Win32Exception(lastError);
            }

            return svc;
        }

        #region Private Helpers

        /// <summary>
        /// Reads ImagePath from HKLM\SYSTEM\CurrentControlSet\Services\&lt;serviceName&gt;. It
        /// returns an empty string when the key is missing or reading fails, and null when the key
        /// exists without an ImagePath value.
        /// </summary>
        private static string GetServiceImagePath(string serviceName, Session session)
        {
            string imagePath = string.Empty;
            try
            {
                string registryKeySource = @"SYSTEM\CurrentControlSet\Services\" + serviceName;
                using(var key = Registry.LocalMachine.OpenSubKey(registryKeySource))
                {
                    if(key != null)
                    {
                        imagePath = key.GetValue(name: "ImagePath")?.ToString();
                        session.Log("GetServiceImagePath -> ServiceName = " + serviceName + "; ImagePath= " + imagePath);
                    }
                    else
                    {
                        session.Log("Unable to open registry key or does not exists : " + registryKeySource);
                    }
                }
            }
            catch(Exception ex)
            {
                session.Log("Error while fetching the image service path." + ex.ToString());
            }

            return imagePath;
        }
        #endregion
    }
}
