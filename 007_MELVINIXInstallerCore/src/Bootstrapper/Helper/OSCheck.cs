/*
 * Returns OsNotSupported only when the running Windows version is strictly below the minimum; for
 * example, 10.0.19045 against "10.0" succeeds. The string overload throws on an invalid version.
 */
using System;
using Bootstrapper.Installer;

namespace Bootstrapper.Helper
{
    public static class OSCheck
    {
        public static ErrorCode IsSupportedOS(Version currentOSVersion, Version minVersion)
        {
            ErrorCode validation = ErrorCode.Succeed;

            if (currentOSVersion < minVersion)
            {
                validation = ErrorCode.OsNotSupported;
            }

            return validation;
        }

        internal static ErrorCode IsSupportedOS(string version)
        {
            return IsSupportedOS(Environment.OSVersion.Version, new Version(version));
        }
    }
}
