// Stand-in for DeviceId.Windows' WindowsDeviceIdBuilder: adds the Windows hardware components (read through WMI) to a DeviceIdBuilder.
using System;
using System.Linq;
using System.Management;
using DeviceId.Components;

namespace DeviceId
{
    public class WindowsDeviceIdBuilder
    {
        private readonly DeviceIdBuilder _baseBuilder;

        public WindowsDeviceIdBuilder(DeviceIdBuilder baseBuilder)
        {
            _baseBuilder = baseBuilder ?? throw new ArgumentNullException(nameof(baseBuilder));
        }

        public WindowsDeviceIdBuilder AddMotherboardSerialNumber()
        {
            _baseBuilder.AddComponent("MotherboardSerialNumber", new DeviceIdComponent(() => QueryValue(@"SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber")));
            return this;
        }

        public WindowsDeviceIdBuilder AddSystemDriveSerialNumber()
        {
            _baseBuilder.AddComponent("SystemDriveSerialNumber", new DeviceIdComponent(GetSystemDriveSerialNumber));
            return this;
        }

        public WindowsDeviceIdBuilder AddSystemUuid()
        {
            _baseBuilder.AddComponent("SystemUUID", new DeviceIdComponent(() => QueryValue(@"SELECT UUID FROM Win32_ComputerSystemProduct", "UUID")));
            return this;
        }

        // Follows the system drive letter to its partition and on to the physical disk that holds it.
        private static string GetSystemDriveSerialNumber()
        {
            if (!OperatingSystem.IsWindows())
                return null;

            var systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
            if (string.IsNullOrEmpty(systemDrive))
                return null;

            var partitionId = QueryValue($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{systemDrive}'}} WHERE AssocClass = Win32_LogicalDiskToPartition", "DeviceID");
            if (string.IsNullOrEmpty(partitionId))
                return null;

            return QueryValue($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partitionId}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition", "SerialNumber");
        }

        private static string QueryValue(string query, string propertyName)
        {
            if (!OperatingSystem.IsWindows())
                return null;

            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    foreach (var item in results.Cast<ManagementBaseObject>())
                    {
                        using (item)
                        {
                            var value = item[propertyName]?.ToString()?.Trim();
                            if (!string.IsNullOrEmpty(value))
                                return value;
                        }
                    }
                }
            }
            catch (ManagementException)
            {
            }

            return null;
        }
    }
}
