using System.Reflection;

namespace Common
{
    public static class VersionHelper
    {
        /// <summary>
        /// Gets the executable version of the application binary
        /// </summary>
        /// <returns>Version object containing the version number</returns>
        public static System.Version GetExecutableVersion()
        {
            // Null when there is no managed entry assembly, for example when the code is called
            // from an unmanaged host.
            return Assembly.GetEntryAssembly()?.GetName().Version;
        }

        /// <summary>
        /// Gets the executable version of the application binary as string
        /// </summary>
        /// <returns>string containing the major, minor and build numbers</returns>
        public static string GetExecutableVersionString()
        {
            var version = GetExecutableVersion();
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }
}
