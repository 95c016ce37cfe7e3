using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Bootstrapper.Helper;
using MELVINIX.Installer.Core.Extensions;
using MELVINIX.Installer.Core.Helper;
using Microsoft.Deployment.WindowsInstaller;
using static WixSharp.Extensions;

namespace MELVINIX.Installer.Core.Installer
{
    /// <summary>
    /// Installs and removes the OpenVPN TAP and DCO network adapters with the OpenVPN tools in the install folder:
    /// INSTALLDIR\[OpenVpnFolderName]\[arch]\tapctl.exe, and the driver packages in its tap\ (OemVista.inf) and dco\ (ovpn-dco.inf) folders.
    /// Reads Platform, OpenVpnFolderName and the kind's DeviceHardwareID / DeviceFriendlyName from the CustomActionData.
    /// </summary>
    public class OpenVpnDriver
    {
        public enum OpenVpnDriverKind
        {
            Tap,
            Dco
        }

        // Device setup class of the network adapters.
        private const string NetworkAdaptersClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
        private const int ToolTimeoutMilliseconds = 120000;

        // pnputil's exit code when the driver was added and a reboot completes it.
        private const int NativeRebootRequired = 3010;

        private readonly Session _session;
        private readonly OpenVpnDriverKind _kind;

        public OpenVpnDriver(Session session, OpenVpnDriverKind kind)
        {
            _session = session;
            _kind = kind;
        }

        private string KeyPrefix => _kind == OpenVpnDriverKind.Tap ? "Tap" : "Dco";

        private string HardwareId => _session.Property($"{KeyPrefix}DeviceHardwareID");

        private string Architecture => Util.GetSystemArchitectureAlias(_session.Property("Platform") ?? string.Empty);

        private string ToolsFolder => Path.Combine(_session.Property("INSTALLDIR"), _session.Property("OpenVpnFolderName"), Architecture);

        /// <summary>
        /// TAP runs on every architecture, DCO on amd64 and arm64 only.
        /// </summary>
        public static bool IsSupported(OpenVpnDriverKind kind, string arch)
        {
            switch (arch)
            {
                case "amd64":
                case "arm64":
                    return true;
                case "i386":
                    return kind == OpenVpnDriverKind.Tap;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Puts the driver package in the driver store when it is updated or no adapter exists yet, then creates the adapter if none exists.
        /// </summary>
        public void Install(bool hasDriverUpdate)
        {
            var adapters = GetAdapterIds();

            if (hasDriverUpdate || adapters.Length == 0)
            {
                var inf = Path.Combine(ToolsFolder, _kind == OpenVpnDriverKind.Tap ? "tap" : "dco", _kind == OpenVpnDriverKind.Tap ? "OemVista.inf" : "ovpn-dco.inf");
                var exitCode = RunTool(Path.Combine(Environment.SystemDirectory, "pnputil.exe"), $"/add-driver \"{inf}\" /install");
                if (exitCode != 0 && exitCode != NativeRebootRequired)
                {
                    throw new InvalidOperationException($"Adding the OpenVPN {_kind} driver failed with exit code {exitCode}.");
                }
            }

            if (adapters.Length == 0)
            {
                var friendlyName = _session.Property($"{KeyPrefix}DeviceFriendlyName");
                var exitCode = RunTool(Path.Combine(ToolsFolder, "tapctl.exe"), $"create --hwid \"{HardwareId}\" --name \"{friendlyName}\"");
                if (exitCode != 0)
                {
                    throw new InvalidOperationException($"Creating the OpenVPN {_kind} adapter failed with exit code {exitCode}.");
                }
            }
            else
            {
                _session.AddMessage($"OpenVPN {_kind} adapter already present: {string.Join(", ", adapters)}");
            }
        }

        /// <summary>
        /// Deletes every adapter of the kind's hardware ID.
        /// </summary>
        public void Uninstall()
        {
            foreach (var adapterId in GetAdapterIds())
            {
                var exitCode = RunTool(Path.Combine(ToolsFolder, "tapctl.exe"), $"delete \"{adapterId}\"");
                if (exitCode != 0)
                {
                    _session.Log($"Deleting the OpenVPN {_kind} adapter {adapterId} failed with exit code {exitCode}.");
                }
            }
        }

        /// <summary>
        /// Instance ids (NetCfgInstanceId) of the network adapters whose component id is the kind's hardware ID.
        /// </summary>
        private string[] GetAdapterIds()
        {
            return RegistryHelper.GetRegistryKeyList(NetworkAdaptersClassKey, "ComponentId", HardwareId)
                .Select(key => key?.GetValue<string>("NetCfgInstanceId"))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToArray();
        }

        private int RunTool(string fileName, string arguments)
        {
            _session.Log($"Running {fileName} {arguments}");

            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(fileName)
            };

            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(ToolTimeoutMilliseconds))
                {
                    process.Kill();
                    _session.Log($"{Path.GetFileName(fileName)} did not finish in time.");
                    return -1;
                }

                _session.Log($"{Path.GetFileName(fileName)} exit code {process.ExitCode}. {output}{error.Result}");
                return process.ExitCode;
            }
        }
    }
}
