using System;
using System.Reflection;

namespace MELVINIX.Telemetry.Helper
{
    public static class AssemblyUtility
    {
        /// <summary>
        /// The version of the running application (the entry assembly), e.g. "3.4.1.0".
        /// </summary>
        public static string GetAssemblyVersion()
        {
            return GetVersion().ToString();
        }

        /// <summary>
        /// The major and minor parts of the application version, e.g. "3.4".
        /// </summary>
        public static string GetVersionPrefix()
        {
            var version = GetVersion();
            return $"{version.Major}.{version.Minor}";
        }

        private static Version GetVersion()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return assembly.GetName().Version ?? new Version(0, 0, 0, 0);
        }
    }
}
