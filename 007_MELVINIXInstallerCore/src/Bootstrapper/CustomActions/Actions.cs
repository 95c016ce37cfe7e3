/*
 * Two Windows Installer custom actions used during removal. One deletes the folder two levels
 * above INSTALLDIR once that folder has emptied. The other stops the callout driver service named
 * by the CalloutDriverServiceName property. Both log through the session, and only the driver stop
 * can report Failure. A missing property, an absent folder or a missing service all end in
 * Success, so removal goes on.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using static WixSharp.Extensions;

namespace Bootstrapper.CustomActions
{
    public static class Actions
    {
        /// <summary>
        /// Swallows every exception and returns Success, so a leftover or locked folder never fails
        /// the install. It deletes only an empty folder, because a non-recursive Directory.Delete
        /// throws on a folder with contents, and that exception is caught below.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveParentFolder(Session session)
        {
            try
            {
                var installDir = session.Property("INSTALLDIR");
                if (string.IsNullOrEmpty(installDir))
                {
                    session.Log("INSTALLDIR is not set.");
                    return ActionResult.Success;
                }

                // With INSTALLDIR "C:\A\B\C\", the trailing separator makes GetDirectoryName
                // return "C:\A\B\C", and GetParent then gives "C:\A\B". Without the separator,
                // "C:\A\B\C" yields "C:\A\B" and then "C:\A".
                var assemblyFolder = Path.GetDirectoryName(installDir);
                var parentFolder = Directory.GetParent(assemblyFolder)?.FullName;

                if (!string.IsNullOrEmpty(parentFolder) && Directory.Exists(parentFolder))
                {
                    // Polls at most five times, 200 ms apart (about one second in all), for
                    // sibling folders to be removed. The logged count runs from 4 down to 0
                    // because it is decremented inside the condition.
                    var waitRetryCount = 5;
                    while (Directory.GetFileSystemEntries(parentFolder).Length != 0 && waitRetryCount-- > 0)
                    {
                        session.Log($"Waiting for deleting the child folders: {waitRetryCount}");
                        Thread.Sleep(millisecondsTimeout: 200);
                    }

                    var remainingFiles = Directory.GetFileSystemEntries(parentFolder);
                    if (remainingFiles.Length == 0)
                    {
                        session.Log("Deleting empty parent folder: " + parentFolder);
                        Directory.Delete(parentFolder);
                    }
                    else
                    {
                        session.Log("Parent folder not empty: " + parentFolder);
                    }
                }
                else
                {
                    session.Log("Parent folder not exist: " + parentFolder);
                }
            }
            catch (Exception e)
            {
                session.Log("ERROR in RemoveParentFolder: " + e.ToString());
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Delegates to StopCalloutDriver, so that method's result, including Failure, becomes the
        /// action's result.
        /// </summary>
        [CustomAction]
        public static ActionResult StopApplicationServices(Session session)
        {
            return StopCalloutDriver(session);
        }

        private static ActionResult StopCalloutDriver(Session session)
        {
            try
            {
                var serviceName = session.Property("CalloutDriverServiceName");
                session.Log($"Stopping callout driver service: {serviceName}");

                using (var sc = new ServiceController(serviceName))
                {
                    // A service that is already stopped or stop-pending is left alone, and a
                    // pending stop is not waited on. Any other state gets Stop followed by a wait
                    // of up to 30 seconds.
                    if (sc.Status != ServiceControllerStatus.Stopped
                        && sc.Status != ServiceControllerStatus.StopPending)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout: TimeSpan.FromSeconds(value: 30));
                    }
                }

                session.Log("Callout driver stopped successfully.");
                return ActionResult.Success;
            }
            catch (InvalidOperationException)
            {
                // Service not found or could not be opened
                // Driver may not be installed or already stopped // Continue uninstall anyway, just log
                session.Log("Callout driver service not found. Continuing uninstall.");
                return ActionResult.Success; // Don't block uninstall
            }
            catch (Exception ex)
            {
                // Any other error, including the 30-second wait timing out, fails the action,
                // unlike the missing-service case above.
                session.Log("Failed to stop callout driver: " + ex.ToString());
                return ActionResult.Failure;
            }
        }
    }
}
