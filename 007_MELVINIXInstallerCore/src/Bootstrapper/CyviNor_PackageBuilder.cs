/*
 * Builds a WiX bundle executable that chains the .NET Framework 4.8 web installer and then, for
 * each supported platform, a .NET desktop runtime package and a freshly built, signed MSI for that
 * platform. Build is the only public entry point. It reads the version from the published win-x64
 * executable, checks the OS settings in the Cake config, and reads platforms and languages from
 * the brand's Directory.Build.props. Bundle variables reach each MSI through MsiProperties, and
 * from there reach the elevated driver custom actions through UsesProperties. Every relative path
 * resolves against the process working directory, so the builder must run from the expected build
 * folder.
 */
using MELVINIX.Assets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Deployment.WindowsInstaller;
using WixSharp;
using WixSharp.Bootstrapper;
using WixSharp.CommonTasks;

using File = WixSharp.File;
using Tasks = WixSharp.CommonTasks.Tasks;


namespace Bootstrapper
{
    public class PackageBuilder
    {

        /// <summary>
        /// The product brand name
        /// </summary>
        public string AppName { get; set; } = "CyviNor";

        /// <summary>
        /// Chooses the Brands subfolder whose Directory.Build.props supplies the platforms and
        /// languages, and prefixes the URL protocol handler executable name.
        /// </summary>
        public string BrandName { get; set; } = "CyviNor";

        public string AppFolder { get; set; } = Strings.AppDirectoryName;

        /// <summary>
        /// The bracketed name is a variable resolved at install time, not a literal folder. Build
        /// combines it with AppName, so an AppName of X gives [ProgramFiles6432Folder]\X.
        /// </summary>
        public string InstallPath { get; set; } = "[ProgramFiles6432Folder]";

        /// <summary>
        /// This is a field computed once from the entry assembly's location. It is the base folder
        /// for the UI assembly, its dependencies, the bootstrapper config file and the satellite
        /// assemblies.
        /// </summary>
        public string INSTALLER_BUILD_PATH = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

        /// <summary>
        /// Platform folders are appended to this path, for example win-x64 and
        /// win-x64-Orchestrator.
        /// </summary>
        public string BuildBasePath { get; set; } = @"..\..\Bin\Publish\";

        public string ExeName { get; set; } = "CyviNor.exe";

        public string Manufacturer { get; set; } = "CyviNor, a TordeNor company";

        public string Contact { get; set; } = "CyviNor, a TordeNor company";

        public string ProductIcon { get; set; } = "CyviNor.ico";

        public string AboutUrl { get; set; } = "https://cyvinor.example";

        /// <summary>
        /// [ProductName] is an MSI property, filled in when the message is shown.
        /// </summary>
        private string DOWNGRADE_ERROR = "A later version of [ProductName] is already installed. Setup will now exit.";

        /// <summary>
        /// Must hold a GUID string before Build runs, because new Guid throws otherwise. Every
        /// per-platform MSI shares this one value.
        /// </summary>
        public string MsiUpgradeCode { get; set; }

        /// <summary>
        /// BuildMSI appends a dash and the platform, so a base of name gives name-x64 for x64.
        /// </summary>
        public string MsiOutputFilenameBase { get; set; } = "cyvinor-main";

        public string OutputPath { get; set; } = "CyviNor.exe";

        public string UiAssembly { get; set; } = "MELVINIX.Installer.CyviNor.exe";

        public string MsiOutputDir { get; set; } = @"../../../../Artifacts/MSI/CyviNor";

        public string ShortcutName { get; set; } = "CyviNor";

        /// <summary>
        /// Upgrade code of the bundle itself, parsed in Build, so it must be a valid GUID string.
        /// </summary>
        public string UpgradeCode { get; set; }

        /// <summary>
        /// Filled by Build before the chain loop. It decides which runtime and MSI packages the
        /// bundle contains.
        /// </summary>
        private WixSharp.Platform[] _supportedPlatforms;

        /// <summary>
        /// Expected inside a folder named after each language code under INSTALLER_BUILD_PATH.
        /// </summary>
        private const string SatelliteAssemblyName = "MELVINIX.Assets.resources.dll";

        /// <summary>
        /// Method to build the MSI and EXE files to the destination path
        /// </summary>
        public void Build()
        {
            // The version always comes from the x64 build, whichever platforms are chained. It
            // becomes both the bundle version and APP_VERSION.
            var fetchedVersion = Tasks.GetVersionFromFile($"{BuildBasePath}win-x64\\{ExeName}");
            // The empty default makes a missing key fail validation: Version.TryParse rejects an
            // empty string, and an empty name throws.
            string minimumOsVersion = Helper.Util.GetCakeConfigValue("SupportedOS", "MinVersion", "");
            string windowsOsName = Helper.Util.GetCakeConfigValue("SupportedOS", "Name", "");
            ValidateCakeConfigDetails(minimumOsVersion, windowsOsName);

            // Must be set before the loop below, which is the only reader of this field.
            _supportedPlatforms = GetSupportedPlatforms(BrandName);
            // Passing the .NET Framework package to the constructor starts the chain with it,
            // ahead of the per-platform packages.
            var bootstrapper = new Bundle(AppName, NetFramework48Package("NetFx48Web"));
            // INSTALLER_COMMAND starts empty and sits at the front of both runtime packages'
            // InstallCommand, so any value the bootstrapper application assigns before apply
            // becomes their install switches.
            var variables = new List<WixSharp.Bootstrapper.Variable>{
                        new WixSharp.Bootstrapper.Variable("INSTALL_LOCATION", Path.Combine(InstallPath, AppName)),
                        new WixSharp.Bootstrapper.Variable("APP_FOLDER", AppFolder),
                        new WixSharp.Bootstrapper.Variable("APP_NAME", AppName),
                        new WixSharp.Bootstrapper.Variable("EXE_NAME", ExeName),
                        new WixSharp.Bootstrapper.Variable("MANUFACTURER", Manufacturer),
                        new WixSharp.Bootstrapper.Variable("APP_VERSION", fetchedVersion.ToString()),
                        new WixSharp.Bootstrapper.Variable("INSTALLER_COMMAND", string.Empty),
                        new WixSharp.Bootstrapper.Variable("MIN_OS_VERSION", minimumOsVersion),
                        new WixSharp.Bootstrapper.Variable("WINDOWS_OS_NAME", windowsOsName),
                        new WixSharp.Bootstrapper.Variable("UI_ASSEMBLY_NAME", UiAssembly),
                        new WixSharp.Bootstrapper.Variable("UPDATE_DRIVER", "7")
            };

            bootstrapper.DisableModify = "yes";

            // The prerequisite package id defined here must match the NetFx48Web id passed to
            // NetFramework48Package.
            bootstrapper.LightOptions = "-dWixMbaPrereqPackageId=NetFx48Web -dWixMbaPrereqLicenseUrl=http://referencesource.microsoft.com/license.html";

            bootstrapper.Include(WixExtension.Util);

            // Fills Netfx4FullVersion from the registry Release value. NetFramework48Package's
            // DetectCondition compares that variable with a threshold.
            bootstrapper.AddWixFragment("Wix/Bundle", new UtilRegistrySearch
            {
                Root = RegistryHive.LocalMachine,
                Key = @"SOFTWARE\Microsoft\Net Framework Setup\NDP\v4\Full",
                Value = "Release",
                Variable = "Netfx4FullVersion"
            });

            // The log file prefix includes AppName as a folder, so bundle logs go into a subfolder
            // of that name.
            bootstrapper.AddXml("Wix/Bundle", $@"<Log Prefix=""{AppName}\{AppName}"" />");

            // Chain order is install order, so each platform's runtime is added before that
            // platform's MSI.
            foreach (var melvinixPlatform in _supportedPlatforms)
            {
                bootstrapper.Chain.Add(GetDotNetDesktopRuntimePackage(melvinixPlatform));
                bootstrapper.Chain.Add(GetMsiPackage(melvinixPlatform));
                // Produces one variable per platform, for example IsDotNetRuntimeInstalled_x64,
                // initially empty.
                variables.Add(new WixSharp.Bootstrapper.Variable($"{"IsDotNetRuntimeInstalled"}_{melvinixPlatform}", string.Empty));
            }

            // Assigned after the loop so that the per-platform variables are included.
            bootstrapper.Variables = variables.ToArray();
            bootstrapper.Version = fetchedVersion;
            bootstrapper.IconFile = ProductIcon;
            bootstrapper.UpgradeCode = new Guid(UpgradeCode);

            string[] dependencies = GetDependencies();
            string setupFile = Path.Combine(INSTALLER_BUILD_PATH, UiAssembly);

            // The UI assembly becomes the managed bootstrapper application, and each dependency
            // path is carried along as a payload file.
            bootstrapper.Application = new ManagedBootstrapperApplication(setupFile, dependencies);
            // The config file must exist in the build folder. The content is stored in a static
            // property, so it also applies to any later bundle built in the same process.
            var xml = XElement.Load(Path.Combine(INSTALLER_BUILD_PATH, "BootstrapperMELVINIX.config"));
            ManagedBootstrapperApplication.DefaultBootstrapperCoreConfigContent = xml.ToString();
            // Adds one satellite assembly payload per language to the payloads the application
            // already has.
            var payloads = GetSupportedLanguagePayloads();
            bootstrapper.Application.Payloads = bootstrapper.Application.Payloads.Combine(payloads);

            // Stops WixSharp from adding its own WixMbaPrereq variables, because light receives
            // them through the -d options set above.
            bootstrapper.SuppressWixMbaPrereqVars = true;
            bootstrapper.Manufacturer = Manufacturer;

            // The MSIs were already built and signed inside GetMsiPackage during the chain loop.
            // This call only compiles the bundle.
            bootstrapper.Build(OutputPath);
        }

        /// <summary>
        /// Returns the path of the built MSI. The platform text is placed into the source folder
        /// names, so a null platform yields win-\*.* paths.
        /// </summary>
        private string BuildMSI(string baseOutputFileName, Platform? platform = null, string outDir = @"../../../../Artifacts/MSI")
        {
            // For x64, base files come from ..\..\Bin\Publish\win-x64 and orchestrator files from
            // win-x64-Orchestrator.
            var baseFilesPath = $"{BuildBasePath}win-{platform}\\*.*";
            var orcFilesPath = $"{BuildBasePath}win-{platform}-Orchestrator\\*.*";
            // The base filter drops .xml files and anything under an Orchestrator folder, so those
            // files are installed only once, into INSTALLDIR\Orchestrator. Both shortcuts launch
            // [INSTALLDIR] followed by ExeName.
            var project = new ManagedProject(AppName,
                    new Dir(new Id("INSTALLDIR"),
                        new Files(baseFilesPath, f => !f.EndsWith(".xml") && !f.Contains("\\Orchestrator\\")),
                        new Dir("Orchestrator",
                            new Files(orcFilesPath, f => !f.EndsWith(".xml")))),
                    new Dir("%Desktop%",
                        new ExeFileShortcut(ShortcutName, $"[INSTALLDIR]{ExeName}", "")),
                    new Dir($@"%ProgramMenu%\{AppName}",
                        new ExeFileShortcut(ShortcutName, $"[INSTALLDIR]{ExeName}", "")))
            {
                RegValues = GetUrlProtocolRegKeys(platform)
            };

            project.AllFiles.ForEach((f) => f.OverwriteOnInstall = true);

            // Expands the Files wildcards into individual file entries at build time, so the
            // published folders must exist now.
            project.ResolveWildCards();

            // Every platform MSI shares one upgrade code, so a newer build of any platform
            // major-upgrades the one already installed.
            project.UpgradeCode = new Guid(MsiUpgradeCode);

            // The MSI version comes from that platform's own executable, unlike the bundle
            // version.
            Tasks.SetVersionFromFile(project, $@"{BuildBasePath}win-{platform}\{ExeName}");
            project.Description = AppName;
            project.ControlPanelInfo.Manufacturer = Manufacturer;
            project.ControlPanelInfo.Contact = Contact;
            project.ControlPanelInfo.ProductIcon = ProductIcon;
            project.ControlPanelInfo.UrlInfoAbout = AboutUrl;

            project.InstallScope = InstallScope.perMachine;
            // Scheduled after InstallValidate, the older product is removed before the new files
            // go in. An installed later version stops setup with DOWNGRADE_ERROR.
            project.MajorUpgrade = new MajorUpgrade
            {
                Schedule = UpgradeSchedule.afterInstallValidate,
                DowngradeErrorMessage = DOWNGRADE_ERROR
            };

            project.Platform = platform;
            project.OutDir = outDir;
            // For example, base name with Platform.ARM gives name-ARM.
            project.OutFileName = $"{baseOutputFileName}-{platform}";
            project.PreserveTempFiles = true;

            // Drivers install after InstallFiles on a fresh install only. Services stop before
            // StopServices, and drivers uninstall before RemoveFiles, only on a real uninstall,
            // not during an upgrade. The parent folder is removed after InstallFinalize when
            // REMOVE is ALL. Return.check makes a failing action fail the installation.
            project.Actions = new WixSharp.Action[]
            {
                new ElevatedManagedAction(
                        Bootstrapper.CustomActions.DriverInstaller.InstallDrivers,
                        Return.check,
                        When.After,
                        Step.InstallFiles,
                        Condition.NOT_Installed)
                {
                    // Elevated deferred actions see only the properties listed here. A bare
                    // UPDATE_DRIVER passes the MSI property of that name, which the bundle sets
                    // through MsiProperties in GetMsiPackage.
                    UsesProperties = $"Platform={platform}, " +
                    $"CalloutDriverServiceName={Strings.CalloutDriverServiceName}, " +
                    $"APP_FOLDER = {AppFolder}, " +
                    $"TapDeviceFriendlyName = {Strings.OpenVPNTapDeviceFriendlyName}, " +
                    $"TapDeviceHardwareID = {Strings.OpenVPNTapDeviceHardwareID}," +
                    $" OpenVpnFolderName = {Strings.OpenVPNFolderName}, " +
                    $"DcoDeviceFriendlyName = {Strings.OpenVPNDcoDeviceFriendlyName}, " +
                    $"DcoDeviceHardwareID = {Strings.OpenVPNDcoDeviceHardwareID}," +
                    "UPDATE_DRIVER"
                },
                new ElevatedManagedAction(CustomActions.Actions.StopApplicationServices,
                    Return.check, When.Before, Step.StopServices,Condition.BeingUninstalledAndNotBeingUpgraded)
                {
                    UsesProperties = $"{nameof(Strings.CalloutDriverServiceName)}={Strings.CalloutDriverServiceName}"
                },
                new ElevatedManagedAction(
                        CustomActions.DriverInstaller.UninstallDrivers,
                        Return.check,
                        When.Before, Step.RemoveFiles,
                        Condition.BeingUninstalledAndNotBeingUpgraded)
                {
                    UsesProperties = $"Platform={platform}, " +
                    $"CalloutDriverServiceName={Strings.CalloutDriverServiceName}, " +
                    $"TapDeviceHardwareID={Strings.OpenVPNTapDeviceHardwareID}," +
                    $" OpenVpnFolderName={Strings.OpenVPNFolderName}, " +
                    $"DcoDeviceHardwareID={Strings.OpenVPNDcoDeviceHardwareID}, " +
                    "UPDATE_DRIVER"
                },
                new ManagedAction(
                    CustomActions.Actions.RemoveParentFolder,
                    Return.check,
                    When.After,
                    Step.InstallFinalize,
                    Condition.Create("REMOVE=\"ALL\"")
                )
            };

            // Sends an ActionData message whose record holds InstallEnd, the key INSTALLED_DIR and
            // the install folder, so whatever receives installer messages can learn where files
            // went.
            project.AfterInstall += e =>
            {
                // Failures are only logged, so reporting the folder can never fail the
                // installation.
                try
                {
                    using (var record = new Record(3))
                    {
                        record[1] = InstallMessage.InstallEnd;
                        record[2] = "INSTALLED_DIR";
                        record[3] = e.InstallDir;
                        e?.Session?.Message(InstallMessage.ActionData, record);
                    }
                }
                catch (Exception ex)
                {
                    e?.Session?.Log(ex.ToString());
                }
            };

            // Keeps the SDK location so it can be put back once an ARM build has finished.
            string orgWixSdkLoc = Compiler.WixSdkLocation;

            // ARM builds use the wix314-binaries folder under the WIX environment variable and
            // suppress ICE80 validation. If WIX is unset, Path.Combine throws.
            if (platform is Platform.ARM)
            {
                string wixLoc = Environment.GetEnvironmentVariable("WIX");
                Compiler.WixLocation = Path.Combine(wixLoc, "wix314-binaries");
                project.LightOptions += " -sice:ICE80";
            }

            var msi = project.BuildMsi();

            if (platform == Platform.ARM)
            {
                Compiler.WixSdkLocation = orgWixSdkLoc;
            }

            return msi;
        }


        /// <summary>
        /// The web installer is not embedded (Compressed false); it is downloaded at install time
        /// and verified against the remote payload's hash, size and certificate. Permanent keeps it
        /// installed when the bundle is removed. Vital makes its failure fail the bundle. The
        /// DetectCondition skips it when the registry Release value already meets the threshold.
        /// </summary>
        private static ExePackage NetFramework48Package(string packageId)
        {
            var netfx48 = new ExePackage
            {
                // Specify the install command 
                InstallCommand = @"[INSTALLER_COMMAND] /ChainingPackage &quot;[WixBundleName]&quot; /log &quot;[NetFx48WebLog].html&quot;",

                //Including the /ChainingPackage ensures that the .NET installer is aware that this is a chained installation, which is a best practice.
                RepairCommand = @"/q /norestart /repair /ChainingPackage &quot;[WixBundleName]&quot; /log &quot;[NetFx48WebLog].html&quot;",

                UninstallCommand = @"/uninstall /q /norestart /ChainingPackage &quot;[WixBundleName]&quot; /log &quot;[NetFx48WebLog].html&quot;",
                PerMachine = true,
                DetectCondition = @"Netfx4FullVersion >= 528040",
                Id = packageId,
                Vital = true,
                InstallCondition = "1",
                Permanent = true,
                LogPathVariable = "NetFx48WebLog",
                DownloadUrl = @"https://go.microsoft.com/fwlink/?LinkId=2085155",
                Compressed = false,
                Name = @"redist\ndp48-web.exe",
                RemotePayloads = new[]
                {
                    new RemotePayload
                    {
                        // Publisher key, thumbprint, hash and size must all match the downloaded
                        // file, or Burn rejects the download.
                        CertificatePublicKey = "F49F9B33E25E33CCA0BFB15A62B7C29FFAB3880B",
                        CertificateThumbprint = "ABDCA79AF9DD48A0EA702AD45260B3C03093FB4B",
                        Description = "Microsoft .NET Framework 4.8 Setup",
                        Hash = "4181398AA1FD5190155AC3A388434E5F7EA0B667",
                        ProductName = "Microsoft .NET Framework 4.8",
                        Size = 1439328,
                        Version = new Version("4.8.4115.0")
                    }
                },
                ExitCodes = new List<ExitCode>
                {
                    new ExitCode { Behavior = BehaviorValues.error }, // Catch all error handling for codes not specified. Any invalid code will return a BA_APPLY_UNKNOWN_RESULT event.
                    new ExitCode { Value = "0", Behavior = BehaviorValues.success },  // Standard Success
                    new ExitCode { Value = "1641", Behavior=BehaviorValues.forceReboot},
                    new ExitCode { Value = "3010", Behavior = BehaviorValues.forceReboot }
                }
            };
            return netfx48;
        }


        /// <summary>
        /// Builds a runtime package from the Core.PackageItem entry for the platform, and returns
        /// null when there is none. Detection, the install condition, the payloads and the exit
        /// codes all come from that entry, so the item's conditions decide whether the package runs
        /// on a given machine.
        /// </summary>
        private static ExePackage GetDotNetDesktopRuntimePackage(Platform platform)
        {

            var packageItem = Core.PackageItem.GetPackage(platform);

            if (packageItem == null) return null;

            var runtime = new ExePackage
            {
                // Specify the install command 
                InstallCommand = @"[INSTALLER_COMMAND] /log ""[DotNetWebLog]""",

                RepairCommand = @"/q /norestart /repair /log ""[DotNetWebLog]""",

                UninstallCommand = @"/uninstall /q /norestart /log ""[DotNetWebLog]""",

                LogPathVariable = "DotNetWebLog",
                Vital = true,
                Permanent = true,
                PerMachine = true,
                Compressed = false,
                Id = packageItem.Id,
                Name = packageItem.Name,
                DownloadUrl = packageItem.Url,
                DetectCondition = packageItem.DetectCondition,
                InstallCondition = packageItem.InstallCondition,
                RemotePayloads = packageItem.GetPayloads(),
                ExitCodes = packageItem.GetExitCodes()
            };

            return runtime;
        }

        /// <summary>
        /// Builds and signs the platform MSI before wrapping it, so the bundle embeds the signed
        /// file. Spaces are stripped for the id, so an AppName of My App with MsiId M gives
        /// MyApp_M. MsiProperties pass the bundle's INSTALL_LOCATION and UPDATE_DRIVER into the
        /// MSI.
        /// </summary>
        private WixSharp.Bootstrapper.MsiPackage GetMsiPackage(WixSharp.Platform platform)
        {
            var productName = AppName.Replace(" ", string.Empty);
            var msiPath = BuildMSI(MsiOutputFilenameBase, platform, MsiOutputDir);
            var packageItem = Core.PackageItem.GetPackage(platform);
            SignFile(msiPath);
            var msiPackage = new MsiPackage(msiPath)
            {
                InstallCondition = packageItem.InstallCondition,
                ForcePerMachine = true,
                Id = $"{productName}_{packageItem.MsiId}",
                MsiProperties = "INSTALLDIR=[INSTALL_LOCATION];TARGETDIR=[INSTALL_LOCATION];UPDATE_DRIVER=[UPDATE_DRIVER]"
            };
            return msiPackage;
        }

        /// <summary>
        /// Runs dotnet cake on the sign script with the file path quoted. Any non-zero exit throws
        /// with the exit code, output and error text, which stops the build.
        /// </summary>
        private static void SignFile(string filePath)
        {
            // Arguments to be passed to the shell command. 
            var cakeArgs = $"cake ../../../../build/sign.cake --file \"{filePath}\"";

            // Create a new process to execute the shell command. 
            var dotnetCakeProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "dotnet",
                        Arguments = cakeArgs,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false
                    }
                };

            using (dotnetCakeProcess)
            {
                dotnetCakeProcess.Start();
                // Both streams are redirected, so they are read to the end here before waiting for
                // the process to exit.
                var output = dotnetCakeProcess.StandardOutput.ReadToEnd();
                var error = dotnetCakeProcess.StandardError.ReadToEnd();
                dotnetCakeProcess.WaitForExit();

                if (dotnetCakeProcess.ExitCode != 0)
                {
                    var message = $"Failed to sign file: {filePath}\n" +
                                  $"Exit code: {dotnetCakeProcess.ExitCode}\n" +
                                  $"Output: {output}\nError: {error}";
                    throw new Exception(message);
                }

                dotnetCakeProcess.Close();
            }
        }

        /// <summary>
        /// Reads the first SupportedPlatforms element, splits it on semicolons and parses each name
        /// case-insensitively, so x64;arm gives x64 and ARM. An unknown name makes Enum.Parse
        /// throw. A missing file, missing element or blank value falls back to x86, x64 and ARM.
        /// The XPath has no namespace prefix, so it matches only elements without a namespace.
        /// </summary>
        private static WixSharp.Platform[] GetSupportedPlatforms(string brand)
        {
            WixSharp.Platform[] result = null;
            var filePath = @"..\..\..\Brands\" + brand + @"\Directory.Build.props";
            if (System.IO.File.Exists(filePath))
            {
                XElement xelement = XElement.Load(filePath, LoadOptions.None);

                var supportedPlatformsElemntValue = xelement.XPathSelectElement("//SupportedPlatforms")?.Value;
                if (!string.IsNullOrWhiteSpace(supportedPlatformsElemntValue))
                {
                    var supportedPlatforms = supportedPlatformsElemntValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    result = supportedPlatforms.Select(platform => Enum.Parse(typeof(WixSharp.Platform), platform, true))
                                               .Cast<WixSharp.Platform>()
                                               .ToArray();
                }
            }

            return result ?? new[] { WixSharp.Platform.x86, WixSharp.Platform.x64, WixSharp.Platform.ARM };
        }

        /// <summary>
        /// Returns null rather than an empty array when the file or the value is missing, which
        /// signals the caller to fall back to scanning resource files.
        /// </summary>
        private string[] GetSupportedLanguages()
        {
            string[] result = null;
            var filePath = $@"..\..\..\Brands\{BrandName}\Directory.Build.props";
            if (System.IO.File.Exists(filePath))
            {
                XElement xelement = XElement.Load(filePath, LoadOptions.None);

                var supportedLanguagesElemntValue = xelement.XPathSelectElement("//SupportedLanguages")?.Value;
                if (!string.IsNullOrWhiteSpace(supportedLanguagesElemntValue))
                {
                    result = supportedLanguagesElemntValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }

            return result;
        }

        private Payload[] GetSupportedLanguagePayloads()
        {
            // The fallback takes the middle part of each matching resource file name, so
            // Strings.de.resx yields de.
            var supportedLanguages = GetSupportedLanguages() ?? Directory.GetFiles(@"..\..\..\IPV.Assets\LocalisedResource", "Strings.??.resx")
                                                                  .Select(file => Path.GetFileNameWithoutExtension(file).Split('.')[1])
                                                                  .ToArray();
            // The payload Name keeps the language folder, for example
            // de\MELVINIX.Assets.resources.dll, so the satellite assembly is extracted where .NET
            // resource lookup expects it, beside the UI assembly.
            var payLoadList = supportedLanguages.Select(languageCode => new Payload
            {
                SourceFile = Path.Combine(INSTALLER_BUILD_PATH, languageCode, SatelliteAssemblyName),
                Name = Path.Combine(languageCode, SatelliteAssemblyName)
            }).ToArray();
            return payLoadList;
        }

        /// <summary>
        /// Version.TryParse needs at least a major and a minor part, so 10.0 passes and 10 throws.
        /// </summary>
        private static void ValidateCakeConfigDetails(string minVersion, string windowsName)
        {
            bool isValidVersion = Version.TryParse(minVersion, out _);
            if(!isValidVersion)
            {
                throw new Exception("Minversion: "+ minVersion+" is not having proper value in cake.config.");
            }

            if(string.IsNullOrEmpty(windowsName))
            {
                throw new Exception("Name value is empty in cake.config.");
            }
        }

        /// <summary>
        /// Full paths in the build folder. Each listed file must exist there when the bundle is
        /// compiled.
        /// </summary>
        private string[] GetDependencies()
        {
            var item = new List<string>()
            {
                Path.Combine(INSTALLER_BUILD_PATH, "Newtonsoft.Json.dll"),
                Path.Combine(INSTALLER_BUILD_PATH, "MELVINIX.Installer.Core.dll"),
                Path.Combine(INSTALLER_BUILD_PATH, "MELVINIX.Assets.dll"),
                // The following assemblies are to fix the NU1902 and NU1903 CVE vulnerability errors....
                // These are dependencies of the Newtonsoft.Json.dll assembly... Starting with version 13.0.3.
                // Version 13.0.2 and lower did not have these dependent assemblies.
                // The Newtonsoft.Json.dll 13.0.3.0 assembly is needed because of the higher version specified by the wix .nuget package.
                // Versions of Newtonsoft.Json.dll prior to version 13.0.3.0 do not report being flagged with the CVE vulnerabilities.
                // Downgrading back to Newtonsoft.Json.dll version 13.0.2.0 would require downgrading the wix .nuget package, which is not an option.
                Path.Combine(INSTALLER_BUILD_PATH, "System.Resources.Extensions.dll"),
                Path.Combine(INSTALLER_BUILD_PATH, "System.Memory.dll"),
                Path.Combine(INSTALLER_BUILD_PATH, "System.Runtime.CompilerServices.Unsafe.dll"),
                Path.Combine(INSTALLER_BUILD_PATH, "System.Numerics.Vectors.dll"),
                Path.Combine(INSTALLER_BUILD_PATH, "Microsoft.Win32.TaskScheduler.dll"),
            };
            return item.ToArray();
        }

        /// <summary>
        /// Registers a URL protocol under HKLM Software\Classes. The empty URL Protocol value marks
        /// the key as a URL protocol. DefaultIcon uses the first icon of the handler executable.
        /// The open command passes the handler, the diagnostics folder, the app executable, the
        /// pipe name and the URL (%1), each wrapped in quotes.
        /// </summary>
        private RegValue[] GetUrlProtocolRegKeys(Platform? platform)
        {
            var protocolName = Strings.UrlProtocolName;
            var productHandler = BrandName + ".UrlProtocolHandler.exe";
            // [LocalAppDataFolder] resolves with a trailing backslash, so appending AppName
            // directly still gives a separate folder level.
            var protocolArgs = new string[] {
                                              Path.Combine("[INSTALLDIR]", productHandler),
                                              Path.Combine("[LocalAppDataFolder]" + AppName, AppFolder, "Diagnostics"),
                                              "[INSTALLDIR]" + ExeName,
                                              Strings.UrlProtocolPipeName,
                                              "%1"
                                            };
            var protocolCmd = string.Join(" ", protocolArgs.Select(v => "\"" + v + "\""));
            var urlProtocolKeyPath = "Software\\Classes\\" + Strings.UrlProtocolName;
            // x64 and ARM write to the 64-bit registry view. x86 or a null platform writes to the
            // 32-bit view.
            var is64Bit = platform == Platform.x64 || platform == Platform.ARM;
            return new RegValue[]
            {
                new RegValue(RegistryHive.LocalMachine, urlProtocolKeyPath, string.Empty, AppName) { Id = "MelvinixLink_Protocol", ForceDeleteOnUninstall = true, Win64 = is64Bit },
                new RegValue(RegistryHive.LocalMachine, urlProtocolKeyPath, "URL Protocol", string.Empty) { Win64 = is64Bit },
                new RegValue(RegistryHive.LocalMachine, urlProtocolKeyPath + "\\DefaultIcon", string.Empty, "\"[INSTALLDIR]" + productHandler + "\",0") { Win64 = is64Bit },
                new RegValue(RegistryHive.LocalMachine, urlProtocolKeyPath + "\\shell\\open\\command", string.Empty, protocolCmd) { Win64 = is64Bit }
            };
        }
    }
}
