using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using WixSharp;
using WixSharp.Bootstrapper;

namespace Bootstrapper.Core
{
    /// <summary>
    /// The .NET Desktop Runtime package chained before the MSI of a platform, and that platform's MSI id and install condition.
    /// </summary>
    public class PackageItem
    {
        private const string RuntimeVersion = "10.0";

        // NativeMachine is IMAGE_FILE_MACHINE_ARM64 on an Arm64 machine.
        private const string Arm64Machine = "NativeMachine = 43620";

        public string Id { get; private set; }

        public string Name { get; private set; }

        public string Url { get; private set; }

        public string DetectCondition { get; private set; }

        public string InstallCondition { get; private set; }

        public string MsiId { get; private set; }

        public static PackageItem GetPackage(Platform platform)
        {
            string architecture;
            string installCondition;

            switch (platform)
            {
                case Platform.x86:
                    architecture = "x86";
                    installCondition = "NOT VersionNT64";
                    break;
                case Platform.x64:
                    architecture = "x64";
                    installCondition = $"VersionNT64 AND NOT ({Arm64Machine})";
                    break;
                case Platform.ARM:
                    architecture = "arm64";
                    installCondition = Arm64Machine;
                    break;
                default:
                    return null;
            }

            return new PackageItem
            {
                Id = $"DotNetDesktopRuntime_{platform}",
                Name = $@"redist\windowsdesktop-runtime-{RuntimeVersion}-win-{architecture}.exe",
                Url = $"https://aka.ms/dotnet/{RuntimeVersion}/windowsdesktop-runtime-win-{architecture}.exe",
                // Set by the bootstrapper application before detection (InstallerBase).
                DetectCondition = $"IsDotNetRuntimeInstalled_{platform}",
                InstallCondition = installCondition,
                MsiId = platform.ToString()
            };
        }

        /// <summary>
        /// The remote payload of the runtime installer, described from the copy in the builder's redist folder; none without that copy.
        /// </summary>
        public RemotePayload[] GetPayloads()
        {
            var buildPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var file = Path.Combine(buildPath, Name.Replace('\\', Path.DirectorySeparatorChar));
            if (!System.IO.File.Exists(file))
            {
                return new RemotePayload[0];
            }

            var info = FileVersionInfo.GetVersionInfo(file);
            using (var stream = System.IO.File.OpenRead(file))
            using (var sha1 = SHA1.Create())
            {
                return new[]
                {
                    new RemotePayload
                    {
                        Description = info.FileDescription,
                        ProductName = info.ProductName,
                        Size = stream.Length,
                        Hash = string.Concat(sha1.ComputeHash(stream).Select(b => b.ToString("X2"))),
                        Version = new System.Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart)
                    }
                };
            }
        }

        public List<ExitCode> GetExitCodes()
        {
            return new List<ExitCode>
            {
                new ExitCode { Behavior = BehaviorValues.error },
                new ExitCode { Value = "0", Behavior = BehaviorValues.success },
                new ExitCode { Value = "1641", Behavior = BehaviorValues.forceReboot },
                new ExitCode { Value = "3010", Behavior = BehaviorValues.scheduleReboot }
            };
        }
    }
}
