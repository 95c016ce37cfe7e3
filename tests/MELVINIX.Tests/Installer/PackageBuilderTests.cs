using Bootstrapper;
using Xunit;

namespace MELVINIX.Tests.Installer;

// PackageBuilder reads its inputs relative to the current directory and signs through `dotnet cake` found on PATH:
// the test changes both, so it runs alone.
[CollectionDefinition(Name, DisableParallelization = true)]
public class ProcessStateCollection
{
    public const string Name = "Installer: current directory and PATH";
}

[Collection(ProcessStateCollection.Name)]
public class PackageBuilderTests
{
    [Fact]
    public void Build_FromReadmeLayout_DescribesFilesActionsRegistryValuesAndChain()
    {
        // README's layout: the builder's output folder is the current directory, the other inputs lie relative to it.
        var root = Directory.CreateTempSubdirectory("melvinix-builder-").FullName;
        var workDir = Directory.CreateDirectory(Path.Combine(root, "src", "Installer", "bin", "Release")).FullName;
        var publish = Path.Combine(root, "src", "Installer", "Bin", "Publish");
        var originalDir = Environment.CurrentDirectory;
        var originalPath = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // The builder's build output (copied beside the tests), the brand's icon and satellite assembly.
            var builderOutput = Path.Combine(AppContext.BaseDirectory, "InstallerBuilder");
            foreach (var file in Directory.GetFiles(builderOutput, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(workDir, Path.GetRelativePath(builderOutput, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            File.WriteAllText(Path.Combine(workDir, "CyviNor.ico"), "icon");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(workDir, "de")).FullName, "MELVINIX.Assets.resources.dll"), "satellite");

            // Published application (one platform) and orchestrator, the build configuration and the brand's settings.
            Directory.CreateDirectory(Path.Combine(publish, "win-x64", "lib"));
            Directory.CreateDirectory(Path.Combine(publish, "win-x64-Orchestrator"));
            File.Copy(typeof(PackageBuilder).Assembly.Location, Path.Combine(publish, "win-x64", "MELVINIX.exe"));
            File.WriteAllText(Path.Combine(publish, "win-x64", "readme.txt"), "readme");
            File.WriteAllText(Path.Combine(publish, "win-x64", "docs.xml"), "<docs />");
            File.WriteAllText(Path.Combine(publish, "win-x64", "lib", "helper.dll"), "helper");
            File.WriteAllText(Path.Combine(publish, "win-x64-Orchestrator", "Orchestrator.exe"), "orchestrator");
            Directory.CreateDirectory(Path.Combine(root, "Build"));
            File.WriteAllText(Path.Combine(root, "Build", "cake.config"),
                "[SupportedOS]\nMinVersion = 10.0.17763\nName = Windows 10 1809\n[Installer]\nUpgradeCode = 6f1f3a52-1d0e-4a51-9d7e-0a8c3f5b2e11\nMsiUpgradeCode = 2c4b9e7d-8a3f-4b61-a5d2-7e9f0c1b3d44\n");

            Environment.CurrentDirectory = workDir;
            var brandProps = @"..\..\..\Brands\MELVINIX\Directory.Build.props";
            if (Path.GetDirectoryName(brandProps) is { Length: > 0 } brandDir)
            {
                Directory.CreateDirectory(brandDir);
            }
            File.WriteAllText(brandProps, "<Project><PropertyGroup><SupportedPlatforms>x64</SupportedPlatforms><SupportedLanguages>de</SupportedLanguages></PropertyGroup></Project>");

            // Signing stand-in: `dotnet cake` runs dotnet-cake from PATH, which records the file it is asked to sign.
            var tools = Directory.CreateDirectory(Path.Combine(root, "tools")).FullName;
            var signLog = Path.Combine(root, "signed.log");
            File.WriteAllText(Path.Combine(tools, "dotnet-cake"), $"#!/bin/sh\necho \"$@\" >> \"{signLog}\"\n");
            File.WriteAllText(Path.Combine(tools, "dotnet-cake.cmd"), $"@echo %* >> \"{signLog}\"\r\n");
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(Path.Combine(tools, "dotnet-cake"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + originalPath);

            // As the builder's Main, with the entry assembly's folder that running the builder exe gives.
            var builder = new PackageBuilder
            {
                AppName = "MELVINIX",
                BrandName = "MELVINIX",
                ExeName = "MELVINIX.exe",
                INSTALLER_BUILD_PATH = workDir,
                UpgradeCode = Bootstrapper.Helper.Util.GetCakeConfigValue("Installer", "UpgradeCode"),
                MsiUpgradeCode = Bootstrapper.Helper.Util.GetCakeConfigValue("Installer", "MsiUpgradeCode")
            };

            builder.Build();

            var bundle = File.ReadAllText(Path.Combine(workDir, "CyviNor.exe.txt"));
            var version = typeof(PackageBuilder).Assembly.GetName().Version;
            Assert.Contains($"Bundle: MELVINIX {version}", bundle);
            Assert.Contains("Variable: MIN_OS_VERSION=10.0.17763", bundle);
            Assert.Contains("Variable: IsDotNetRuntimeInstalled_x64=", bundle);
            Assert.Contains("<host assemblyName=\"MELVINIX.Installer.Core\">", bundle);
            Assert.Contains("Application: " + Path.Combine(workDir, "MELVINIX.Installer.CyviNor.exe"), bundle);
            Assert.Contains("Payload: MELVINIX.Installer.Core.dll", bundle);
            Assert.Matches(@"Payload: de[\\/]MELVINIX\.Assets\.resources\.dll", bundle);

            // Chain: .NET Framework 4.8, the desktop runtime, then the platform's MSI with its files, registry values and actions.
            var chain = bundle.Split('\n').Where(line => line.StartsWith("Chain: ")).ToArray();
            Assert.Equal(3, chain.Length);
            Assert.StartsWith("Chain: ExePackage NetFx48Web", chain[0]);
            Assert.StartsWith("Chain: ExePackage DotNetDesktopRuntime_x64", chain[1]);
            Assert.StartsWith("Chain: MsiPackage MELVINIX_x64", chain[2]);
            Assert.Contains("Detect: IsDotNetRuntimeInstalled_x64", bundle);
            Assert.Contains("Properties: INSTALLDIR=[INSTALL_LOCATION];TARGETDIR=[INSTALL_LOCATION];UPDATE_DRIVER=[UPDATE_DRIVER]", bundle);

            Assert.Contains($"| MSI: MELVINIX {version} x64 perMachine", bundle);
            Assert.Contains(@"| File: INSTALLDIR\MELVINIX.exe", bundle);
            Assert.Contains(@"| File: INSTALLDIR\readme.txt", bundle);
            Assert.Contains(@"| File: INSTALLDIR\lib\helper.dll", bundle);
            Assert.Contains(@"| File: INSTALLDIR\Orchestrator\Orchestrator.exe", bundle);
            Assert.DoesNotContain("docs.xml", bundle);
            Assert.Contains(@"| Registry: LocalMachine\Software\Classes\melvinix\shell\open\command", bundle);

            Assert.Matches(@"Action: Bootstrapper\.CustomActions\.DriverInstaller\.InstallDrivers \(deferred, elevated, Return=check\) After InstallFiles Condition: NOT Installed Data: INSTALLDIR=\[INSTALLDIR\]; Platform=x64; CalloutDriverServiceName=MelvinixCallout; APP_FOLDER=MELVINIX; .*TapDeviceHardwareID=tap0901; .*UPDATE_DRIVER=\[UPDATE_DRIVER\]", bundle);
            Assert.Contains("Action: Bootstrapper.CustomActions.Actions.StopApplicationServices (deferred, elevated, Return=check) Before StopServices Condition: (REMOVE=\"ALL\") AND (NOT UPGRADINGPRODUCTCODE) Data: INSTALLDIR=[INSTALLDIR]; CalloutDriverServiceName=MelvinixCallout", bundle);
            Assert.Contains("Action: Bootstrapper.CustomActions.DriverInstaller.UninstallDrivers (deferred, elevated, Return=check) Before RemoveFiles Condition: (REMOVE=\"ALL\") AND (NOT UPGRADINGPRODUCTCODE)", bundle);
            Assert.Contains("Action: Bootstrapper.CustomActions.Actions.RemoveParentFolder (immediate, impersonated, Return=check) After InstallFinalize Condition: REMOVE=\"ALL\"", bundle);

            // The MSI was signed before it went into the chain.
            Assert.Contains(Path.Combine(root, "Artifacts", "MSI", "CyviNor", "cyvinor-main-x64.msi.txt"), File.ReadAllText(signLog));
        }
        finally
        {
            Environment.CurrentDirectory = originalDir;
            Environment.SetEnvironmentVariable("PATH", originalPath);
            Directory.Delete(root, recursive: true);
        }
    }
}
