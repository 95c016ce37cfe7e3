using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Bootstrapper.Helper
{
    /// <summary>
    /// Service control manager calls (advapi32) used by the driver helpers, and the INI reader used by the package builder.
    /// </summary>
    internal static class NativeMethods
    {
        internal const int ERROR_SERVICE_ALREADY_RUNNING = 1056;

        [Flags]
        internal enum ScmAccessRights : uint
        {
            AllAccess = 0xF003F
        }

        [Flags]
        internal enum ServiceAccessRights : uint
        {
            AllAccess = 0xF01FF
        }

        internal enum ServiceType : uint
        {
            KernelDriver = 0x00000001,
            NoChange = 0xFFFFFFFF
        }

        internal enum ServiceStartType : uint
        {
            System = 0x00000001,
            NoChange = 0xFFFFFFFF
        }

        internal enum ServiceError : uint
        {
            Normal = 0x00000001,
            NoChange = 0xFFFFFFFF
        }

        internal enum ServiceControl : uint
        {
            Stop = 0x00000001
        }

        internal enum ServiceState : uint
        {
            Stopped = 0x00000001,
            Running = 0x00000004
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class ServiceStatus
        {
            public uint dwServiceType;
            public ServiceState dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenSCManager(string machineName, string databaseName, ScmAccessRights desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenService(IntPtr scManager, string serviceName, ServiceAccessRights desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName, ServiceAccessRights desiredAccess,
            ServiceType serviceType, ServiceStartType startType, ServiceError errorControl, string binaryPathName, string loadOrderGroup,
            IntPtr tagId, string dependencies, string serviceStartName, string password);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ChangeServiceConfig(IntPtr service, ServiceType serviceType, ServiceStartType startType, ServiceError errorControl,
            string binaryPathName, IntPtr loadOrderGroup, IntPtr tagId, IntPtr dependencies, IntPtr serviceStartName, IntPtr password, IntPtr displayName);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool QueryServiceStatus(IntPtr service, [Out] ServiceStatus status);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ControlService(IntPtr service, ServiceControl control, [Out] ServiceStatus status);

        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool StartService(IntPtr service, int numServiceArgs, string[] serviceArgs);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Reads a value of an INI file like kernel32's GetPrivateProfileString (section and key case-insensitive,
        /// value trimmed, default when missing, result cut to size - 1 characters), in managed code so the package builder
        /// also runs on a build host without kernel32.
        /// </summary>
        internal static int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder returnedString, int size, string filePath)
        {
            string value = defaultValue ?? string.Empty;

            if (File.Exists(filePath))
            {
                string currentSection = null;
                foreach (var rawLine in File.ReadAllLines(filePath))
                {
                    var line = rawLine.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        currentSection = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    var separator = line.IndexOf('=');
                    if (separator > 0
                        && string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(line.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        value = line.Substring(separator + 1).Trim();
                        break;
                    }
                }
            }

            if (value.Length > size - 1)
            {
                value = value.Substring(0, Math.Max(0, size - 1));
            }

            returnedString.Clear().Append(value);
            return value.Length;
        }
    }
}
