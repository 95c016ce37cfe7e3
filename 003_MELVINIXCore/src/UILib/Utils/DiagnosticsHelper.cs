using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace UILib.Utils
{
    /// <summary>
    /// Facts about the machine for the log and telemetry: the Windows build and the antivirus products registered with Windows Security Center.
    /// </summary>
    public static class DiagnosticsHelper
    {
        public static string GetOperatingSystemVersion()
        {
            return OperatingSystem.IsWindows() ? Environment.OSVersion.Version.Build.ToString() : RuntimeInformation.OSDescription;
        }

        /// <summary>
        /// The display names of the installed antivirus products; none where Security Center cannot be read.
        /// </summary>
        public static string[] GetInstalledAntivirus()
        {
            if (!OperatingSystem.IsWindows())
            {
                return Array.Empty<string>();
            }

            List<string> names = new List<string>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct"))
            using (ManagementObjectCollection products = searcher.Get())
            {
                foreach (ManagementBaseObject product in products)
                {
                    using (product)
                    {
                        names.Add(product["displayName"]?.ToString());
                    }
                }
            }

            return names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct().ToArray();
        }
    }
}
