/*
 * Installs and removes the OpenVPN tap, OpenVPN DCO and callout kernel drivers from MSI custom
 * actions. The UPDATE_DRIVER property is read as a Driver flag set that decides which drivers get
 * replaced. InstallDrivers first runs UninstallDrivers with the same flags, then handles each
 * driver in turn. Every driver step has its own try/catch that only logs, so one failing driver
 * does not stop the others, and both actions return Success. DCO steps run only when
 * IsDcoSupported maps the Platform value to an architecture that OpenVpnDriver accepts.
 */
using System;
using Bootstrapper.Helper;
using Bootstrapper.Installer;
using MELVINIX.Installer.Core.Extensions;
using MELVINIX.Installer.Core.Installer;
using Microsoft.Deployment.WindowsInstaller;
using static WixSharp.Extensions;

namespace Bootstrapper.CustomActions
{
    public static class DriverInstaller
    {
        [CustomAction]
        public static ActionResult InstallDrivers(Session session)
        {
            // Clears out the drivers flagged for update before reinstalling; any failure here is
            // logged and installation continues.
            try
            {
                // Remove existing drivers
                UninstallDrivers(session);
            }
            catch(Exception ex)
            {
                session.Log($"[Error] Error uninstalling previously installed drivers. {ex}");
            }

            try
            {
                // The tap driver is installed on every InstallDrivers run; the update flag is
                // passed through to Install rather than deciding whether Install runs.
                bool hasOpenVPNDriverUpdate = HasDriverUpdate(session, Driver.OpenVPNTap);
                session.AddMessage($"Installing OpenVPN tap driver. Parameters : HasDriverUpdates - {hasOpenVPNDriverUpdate}");
                new OpenVpnDriver(session, OpenVpnDriver.OpenVpnDriverKind.Tap).Install(hasOpenVPNDriverUpdate);
            }
            catch (Exception ex)
            {
                session.Log($"[Error] Error installing OpenVPN tap driver. {ex}");
            }

            try
            {
                if (IsDcoSupported(session))
                {
                    bool hasOpenVPNDcoDriverUpdate = HasDriverUpdate(session, Driver.OpenVPNDco);
                    session.AddMessage($"Installing OpenVPN DCO driver. Parameters : HasDriverUpdates - {hasOpenVPNDcoDriverUpdate}");
                    new OpenVpnDriver(session, OpenVpnDriver.OpenVpnDriverKind.Dco).Install(hasOpenVPNDcoDriverUpdate);
                }
                else
                {
                    session.AddMessage("Skipping OpenVPN DCO driver installation on x86 (not supported).");
                }
            }
            catch (Exception ex)
            {
                session.Log($"[Error] Error installing OpenVPN DCO driver. {ex}");
            }

            try
            {
                bool hasCalloutDriverUpdate = HasDriverUpdate(session, Driver.Callout);
                // Without the callout flag the driver is not reinstalled, but its service is still
                // started, and DriverHelper.StartService creates it if it is not registered.
                if (hasCalloutDriverUpdate)
                {
                    session.AddMessage($"Installing Callout driver. Parameters : HasDriverUpdates - {hasCalloutDriverUpdate}");
                    new CallOutDriver(session).Install();
                }
                else
                {
                    session.AddMessage("Skipping installation of Callout driver.");
                    new CallOutDriver(session).StartService();
                }
            }
            catch (Exception ex)
            {
                session.Log($"[Error] Error installing Callout driver. {ex}");
            }

            return ActionResult.Success;
        }
  
        [CustomAction]
        public static ActionResult UninstallDrivers(Session session)
        {
            // The three flags are read outside any try block. With UPDATE_DRIVER unset or not
            // numeric, all three are false and every removal below is skipped.
            bool hasOpenVPNDriverUpdate = HasDriverUpdate(session, Driver.OpenVPNTap);
            bool hasCalloutDriverUpdate = HasDriverUpdate(session, Driver.Callout);
            bool hasOpenVPNDcoDriverUpdate = HasDriverUpdate(session, Driver.OpenVPNDco);

            session.AddMessage($"Removing drivers. Parameters : hasOpenVPNDriverUpdate - {hasOpenVPNDriverUpdate}, " +
                $"hasOpenVPNDcoDriverUpdate - {hasOpenVPNDcoDriverUpdate}, " +
                $"hasCallOutDriverUpdate = {hasCalloutDriverUpdate}");

            try
            {
                if (hasOpenVPNDriverUpdate)
                {
                    session.AddMessage("Removing OpenVPN tap driver.");
                    new OpenVpnDriver(session, OpenVpnDriver.OpenVpnDriverKind.Tap).Uninstall();
                }
                else
                {
                    session.AddMessage("Skipping OpenVPN tap driver uninstallation.");
                }
            }
            catch (Exception ex)
            {
                session.Log($"[Error] Error uninstalling OpenVPN tap driver. {ex}");
            }

            try
            {
                // DCO removal also requires platform support, matching the install side, so an
                // unsupported platform never attempts it.
                if (hasOpenVPNDcoDriverUpdate && IsDcoSupported(session))
                {
                    session.AddMessage("Removing OpenVPN DCO driver.");
                    new OpenVpnDriver(session, OpenVpnDriver.OpenVpnDriverKind.Dco).Uninstall();
                }
                else
                {
                    session.AddMessage("Skipping OpenVPN DCO driver uninstallation.");
                }
            }
            catch (Exception ex)
            {
                session.Log($"[Error] Error uninstalling OpenVPN DCO driver. {ex}");
            }

            try
            {
                if (hasCalloutDriverUpdate)
                {
                    session.AddMessage("Removing Callout drivers");
                    new CallOutDriver(session).Uninstall();
                }
                else
                {
                    session.AddMessage("Skipping Callout driver uninstallation.");
                }
            }
            catch(Exception ex)
            {
                session.Log($"[Error] Error uninstalling Callout driver. {ex}");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Parses UPDATE_DRIVER as an integer and casts it to the Driver flags enum. It returns
        /// true only when every bit of the requested driver is set, and false when parsing fails.
        /// </summary>
        private static bool HasDriverUpdate(Session session, Driver driver)
        {
            if (int.TryParse(session.Property("UPDATE_DRIVER"), out int updateDriverValue))
            {
                return ((Driver)updateDriverValue).HasFlag(driver);
            }

            return false;
        }

        /// <summary>
        /// Prefers Platform from CustomActionData, which is what deferred actions receive, and
        /// falls back to the session property. A null value becomes an empty string, which maps to
        /// an empty alias. For example, "x64" becomes "amd64" before the support check.
        /// </summary>
        private static bool IsDcoSupported(Session session)
        {
            string platform = session.CustomActionData.ContainsKey("Platform") 
                              ? session.CustomActionData["Platform"] 
                              : session.Property("Platform");

            string arch = Util.GetSystemArchitectureAlias(platform ?? string.Empty);
            return OpenVpnDriver.IsSupported(OpenVpnDriver.OpenVpnDriverKind.Dco, arch);
        }
    }
}
