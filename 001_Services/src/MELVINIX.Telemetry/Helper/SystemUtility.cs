using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace MELVINIX.Telemetry.Helper
{
    /// <summary>
    /// Facts about the machine and the user that telemetry attaches as tags and extras.
    /// Windows facts come from WMI; where they cannot be read the value says "Unknown" (or null, false).
    /// </summary>
    public static class SystemUtility
    {
        private const string Unknown = @"Unknown";

        // A host under the reserved .invalid domain: only used to ask the system proxy how it routes an outside address.
        private static readonly Uri ProxyProbeUri = new Uri(@"https://telemetry.invalid/");

        private static readonly string[] TlsInspectionIssuers = { @"Zscaler", @"Netskope", @"Forcepoint", @"Blue Coat", @"Palo Alto", @"Fortinet", @"Cisco Umbrella" };

        private static readonly string[] VirtualMachineMarkers = { @"Virtual", @"VMware", @"VirtualBox", @"KVM", @"QEMU", @"Xen", @"Parallels", @"Hyper-V", @"Bochs" };

        public static string GetCpuArchitecture()
        {
            var osArchitecture = RuntimeInformation.OSArchitecture;
            var processArchitecture = RuntimeInformation.ProcessArchitecture;
            return osArchitecture == processArchitecture
                ? osArchitecture.ToString()
                : $"{osArchitecture} (process {processArchitecture})";
        }

        /// <summary>
        /// "DIRECT", "PROXY", or the TLS-inspection product whose root certificate is installed.
        /// </summary>
        public static string GetNetworkStack()
        {
            try
            {
                var inspection = FindTlsInspectionIssuer(StoreLocation.CurrentUser) ?? FindTlsInspectionIssuer(StoreLocation.LocalMachine);
                if (inspection != null)
                    return inspection.ToUpperInvariant().Replace(' ', '_');

                var proxy = HttpClient.DefaultProxy;
                if (proxy != null && !proxy.IsBypassed(ProxyProbeUri))
                {
                    var proxyUri = proxy.GetProxy(ProxyProbeUri);
                    if (proxyUri != null && proxyUri != ProxyProbeUri)
                        return @"PROXY";
                }
            }
            catch (Exception)
            {
                return Unknown;
            }

            return @"DIRECT";
        }

        public static string GetFullModelInfo()
        {
            var system = QueryFirst(null, @"SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            if (system == null)
                return Unknown;

            var model = $"{system.GetValueOrDefault(@"Manufacturer")} {system.GetValueOrDefault(@"Model")}".Trim();
            return string.IsNullOrEmpty(model) ? Unknown : model;
        }

        public static bool IsVirtualMachine()
        {
            var system = QueryFirst(null, @"SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            if (system == null)
                return false;

            var text = $"{system.GetValueOrDefault(@"Manufacturer")} {system.GetValueOrDefault(@"Model")}";
            return VirtualMachineMarkers.Any(m => text.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static string GetOperatingFullName()
        {
            var os = QueryFirst(null, @"SELECT Caption, Version, OSArchitecture FROM Win32_OperatingSystem");
            if (os == null)
                return RuntimeInformation.OSDescription;

            return $"{os.GetValueOrDefault(@"Caption")} {os.GetValueOrDefault(@"Version")} {os.GetValueOrDefault(@"OSArchitecture")}".Trim();
        }

        public static bool IsDomainJoined()
        {
            var system = QueryFirst(null, @"SELECT PartOfDomain FROM Win32_ComputerSystem");
            return system != null && string.Equals(system.GetValueOrDefault(@"PartOfDomain"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "Administrator" or "Standard" for the current Windows user.
        /// </summary>
        public static string GetUserAccountType()
        {
            if (!OperatingSystem.IsWindows())
                return Unknown;

            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator) ? @"Administrator" : @"Standard";
                }
            }
            catch (Exception)
            {
                return Unknown;
            }
        }

        /// <summary>
        /// "Local", "Roaming", "Temporary" or "Mandatory" for the current user's Windows profile.
        /// </summary>
        public static string GetUserProfileType()
        {
            if (!OperatingSystem.IsWindows())
                return Unknown;

            string sid;
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    sid = identity.User?.Value;
                }
            }
            catch (Exception)
            {
                return Unknown;
            }

            if (string.IsNullOrEmpty(sid))
                return Unknown;

            var profile = QueryFirst(null, $"SELECT Status, RoamingConfigured FROM Win32_UserProfile WHERE SID = '{sid}'");
            if (profile == null)
                return Unknown;

            // Win32_UserProfile.Status flags: 1 temporary, 2 roaming, 4 mandatory, 8 corrupted.
            uint.TryParse(profile.GetValueOrDefault(@"Status"), out var status);
            if ((status & 1) != 0)
                return @"Temporary";
            if ((status & 4) != 0)
                return @"Mandatory";
            if ((status & 2) != 0 || string.Equals(profile.GetValueOrDefault(@"RoamingConfigured"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
                return @"Roaming";

            return @"Local";
        }

        public static string GetAntivirusInfo()
        {
            return GetSecurityCenterProducts(@"AntiVirusProduct");
        }

        public static string GetFirewallInfo()
        {
            return GetSecurityCenterProducts(@"FirewallProduct");
        }

        public static string GetAntiSpywareProductInfo()
        {
            return GetSecurityCenterProducts(@"AntiSpywareProduct");
        }

        /// <summary>
        /// Whether Windows lets applications use the location service.
        /// </summary>
        public static bool IsLocationServiceEnabled()
        {
            if (!OperatingSystem.IsWindows())
                return false;

            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location"))
                {
                    return string.Equals(key?.GetValue(@"Value") as string, @"Allow", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The products registered with Windows Security Center, as "name (state 0x...)" joined by "; ", or null when none can be read.
        private static string GetSecurityCenterProducts(string className)
        {
            var products = Query(@"root\SecurityCenter2", $"SELECT displayName, productState FROM {className}");
            if (products == null || products.Count == 0)
                return null;

            return string.Join(@"; ", products.Select(p =>
            {
                uint.TryParse(p.GetValueOrDefault(@"productState"), out var state);
                return $"{p.GetValueOrDefault(@"displayName")} (state 0x{state:X6})";
            }));
        }

        private static string FindTlsInspectionIssuer(StoreLocation location)
        {
            try
            {
                using (var store = new X509Store(StoreName.Root, location))
                {
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    foreach (var certificate in store.Certificates)
                    {
                        using (certificate)
                        {
                            var issuer = TlsInspectionIssuers.FirstOrDefault(i => certificate.Subject.IndexOf(i, StringComparison.OrdinalIgnoreCase) >= 0);
                            if (issuer != null)
                                return issuer;
                        }
                    }
                }
            }
            catch (CryptographicException)
            {
                // The store does not exist for this location (e.g. the machine store on some systems).
            }

            return null;
        }

        private static Dictionary<string, string> QueryFirst(string scope, string query)
        {
            return Query(scope, query)?.FirstOrDefault();
        }

        private static List<Dictionary<string, string>> Query(string scope, string query)
        {
            if (!OperatingSystem.IsWindows())
                return null;

            try
            {
                var results = new List<Dictionary<string, string>>();
                using (var searcher = scope == null ? new ManagementObjectSearcher(query) : new ManagementObjectSearcher(scope, query))
                using (var collection = searcher.Get())
                {
                    foreach (var item in collection)
                    {
                        using (item)
                        {
                            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var property in item.Properties)
                            {
                                values[property.Name] = property.Value?.ToString();
                            }
                            results.Add(values);
                        }
                    }
                }
                return results;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
