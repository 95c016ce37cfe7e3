/*
 * Manages the netfilter.sys callout driver service, using DriverHelper for the service and
 * registry work. Each operation rebuilds the driver path as
 * INSTALLDIR\Drivers\<Platform>\netfilter.sys, so CustomActionData must hold
 * CalloutDriverServiceName and Platform. An existing service is removed or replaced only when its
 * registered image path points at that path.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using static WixSharp.Extensions;

namespace Bootstrapper.Helper
{
    public class CallOutDriver
    {
        private readonly Session _session;
        private readonly string _sysFileName = "netfilter.sys";
        private readonly string _sysFolderName = "Drivers";

        internal CallOutDriver(Session session)
        {
            _session = session;
        }

        internal void Uninstall()
        {
            var serviceName = _session.CustomActionData["CalloutDriverServiceName"];
            var installDir = _session.Property("INSTALLDIR");
            // Example: INSTALLDIR "C:\App" with Platform "x64" gives
            // "C:\App\Drivers\x64\netfilter.sys".
            var driverPath = Path.Combine(installDir, _sysFolderName, _session.CustomActionData["Platform"], _sysFileName);

            // If the registered service points elsewhere, or no service exists, nothing is
            // removed.
            var isDriverFromAppLoc = DriverHelper.IsDriverInstalledFromAppLocation(serviceName, driverPath, _session);
            if (!isDriverFromAppLoc)
            {
                _session.Log($"Callout driver is detected but not installed from application location. So, skipping driver uninstallation. {serviceName}");
                return;
            }

            DriverHelper.RemoveService(waitForStop: true, serviceName, _session);
        }

        /// <summary>
        /// Starts the service, creating it from the app-location driver if no service with that
        /// name is registered.
        /// </summary>
        internal void StartService()
        {
            var serviceName = _session.CustomActionData["CalloutDriverServiceName"];
            var installDir = _session.Property("INSTALLDIR");
            var driverPath = Path.Combine(installDir, _sysFolderName, _session.CustomActionData["Platform"], _sysFileName);

            // Start service if it is stopped
            DriverHelper.StartService(driverPath, serviceName, _session, waitForStart: true);
        }

        internal void Install()
        {
            var serviceName = _session.CustomActionData["CalloutDriverServiceName"];

            // A running service with the same name whose image path lies outside APP_FOLDER blocks
            // installation entirely.
            if(DriverHelper.IsAnyConflictingDriverServiceActive(serviceName, _session))
            {
                _session.Log($"Conflicting with another driver service. So, Skipping callout driver installation. {serviceName}");
                return;
            }

            var installDir = _session.Property("INSTALLDIR");
            var driverPath = Path.Combine(installDir, _sysFolderName, _session.CustomActionData["Platform"], _sysFileName);

            // Get access to services
            IntPtr scm = DriverHelper.OpenServiceControlManager(_session);
            
            // The service is re-created only on a path mismatch, which includes having no service
            // at all. A service already pointing at this path is kept and just started.
            var isDriverFromAppLoc = DriverHelper.IsDriverInstalledFromAppLocation(serviceName, driverPath, _session);
            if (!isDriverFromAppLoc)
            {
                _session.Log("Mismatch in driver path location detected. Removing existing drivers and reinitialising.");

                // Remove any driver before attempting to reinstall
                DriverHelper.RemoveService(waitForStop: true, serviceName, _session);
                DriverHelper.CreateService(scm, serviceName, driverPath, _session);
            }

            // Start service if it is stopped
            DriverHelper.StartService(driverPath, serviceName, _session, waitForStart: true);
        }
    }
}
