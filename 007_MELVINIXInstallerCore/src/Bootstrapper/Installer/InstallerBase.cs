using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Bootstrapper.Helper;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using ErrorEventArgs = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs;

namespace Bootstrapper.Installer
{
    /// <summary>
    /// What the silent and the interactive installer share: the Burn engine's variables, logging, detection,
    /// plan and apply of an install or an uninstall, and the exit code handed back to Burn.
    /// </summary>
    public abstract class InstallerBase
    {
        public static readonly Point PositionUnset = new Point(int.MinValue, int.MinValue);

        // Major version of the .NET Desktop Runtime the application needs (the chained runtime package installs it).
        private const string DotNetRuntimeMajorVersion = "10.";

        private LaunchAction _plannedAction;

        protected InstallerBase(IBootstrapperApplication bootstrapper)
        {
            BootstrapperApp = (BootstrapperApplication)bootstrapper;
        }

        protected BootstrapperApplication BootstrapperApp { get; }

        protected Engine Engine => BootstrapperApp.Engine;

        public CommandLineArgumentType CommandLineArguments { get; private set; }

        public string InstallerCommand { get; protected set; } = string.Empty;

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Version of the installed bundle this one upgrades (detected as a related bundle), if any.
        /// </summary>
        public Version InstalledVersion { get; private set; }

        public bool IsVersionAlreadyInstalled => InstalledVersion != null && InstalledVersion == Engine.VersionVariables["WixBundleVersion"];

        public PackageState DetectedPackageState { get; private set; } = PackageState.Unknown;

        /// <summary>
        /// When set, a completed uninstall also deletes the application's settings folder.
        /// </summary>
        public bool RemoveAllAppSettings { get; set; }

        public Point StartupPosition { get; private set; } = PositionUnset;

        public ErrorCode ExitCode { get; protected set; } = ErrorCode.Succeed;

        /// <summary>
        /// Window that owns the elevation prompt and the packages' UI; none when silent.
        /// </summary>
        public IntPtr WindowHandle { get; set; } = IntPtr.Zero;

        public ErrorCode PreInitValidation()
        {
            return OSCheck.IsSupportedOS(GetStringVariable("MIN_OS_VERSION"));
        }

        /// <summary>
        /// Reads the command line into the engine's variables, subscribes to the engine's events and starts detection.
        /// </summary>
        public void Init()
        {
            try
            {
                var args = BootstrapperApp.Command.GetCommandLineArgs();
                CommandLineArguments = CommandLineParser.ParseStringArgumentsToEnum(args);
                StartupPosition = CommandLineParser.GetPosition(args, PositionUnset);

                var installDir = CommandLineParser.GetInstalledDirectory(args);
                if (!string.IsNullOrWhiteSpace(installDir))
                {
                    Engine.StringVariables["INSTALL_LOCATION"] = installDir.Trim('"');
                }

                Engine.StringVariables["UPDATE_DRIVER"] = CommandLineParser.GetUpdateDriver(args, GetStringVariable("UPDATE_DRIVER"));
                Engine.StringVariables["INSTALLER_COMMAND"] = InstallerCommand;
                SetDotNetRuntimeVariables();

                LogInfo($"{nameof(InstallerBase)}::{nameof(Init)} - Arguments: {CommandLineArguments}; Install location: {GetStringVariable("INSTALL_LOCATION")}; Update driver: {GetStringVariable("UPDATE_DRIVER")}");

                BootstrapperApp.DetectBegin += OnDetectBegin;
                BootstrapperApp.DetectRelatedBundle += OnDetectRelatedBundle;
                BootstrapperApp.DetectPackageComplete += OnDetectPackageComplete;
                BootstrapperApp.PlanComplete += OnPlanComplete;
                BootstrapperApp.ResolveSource += OnResolveSource;
                BootstrapperApp.ExecutePackageBegin += OnExecutePackageBegin;
                BootstrapperApp.ExecuteProgress += OnExecuteProgress;
                BootstrapperApp.ExecuteMsiMessage += OnExecuteMsiMessage;
                BootstrapperApp.Error += OnError;
                BootstrapperApp.ApplyComplete += OnApplyComplete;

                Engine.Detect();
                IsInitialized = true;
            }
            catch (Exception ex)
            {
                LogError($"{nameof(InstallerBase)}::{nameof(Init)} - {ex}");
            }
        }

        public string GetStringVariable(string name)
        {
            return Engine.StringVariables.Contains(name) ? Engine.StringVariables[name] : string.Empty;
        }

        public void LogInfo(string message)
        {
            Engine.Log(LogLevel.Standard, message);
        }

        public void LogError(string message)
        {
            Engine.Log(LogLevel.Error, message);
        }

        /// <summary>
        /// The MSI package of this machine's platform (its id ends with the platform, as the package builder names it).
        /// </summary>
        public bool IsValidPackage(string packageId)
        {
            var productName = GetStringVariable("APP_NAME").Replace(" ", string.Empty);
            return string.Equals(packageId, $"{productName}_{CurrentPlatform}", StringComparison.OrdinalIgnoreCase);
        }

        public void InstallExecute()
        {
            Plan(LaunchAction.Install);
        }

        public Task UninstallExecuteAsync()
        {
            return Task.Run(() => Plan(LaunchAction.Uninstall));
        }

        protected virtual void OnDetectBegin(object sender, DetectBeginEventArgs e)
        {
            LogInfo(e.Format($"{nameof(OnDetectBegin)}: "));
        }

        protected virtual void OnDetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            LogInfo(e.Format($"{nameof(OnDetectRelatedBundle)}: "));
            if (e.RelationType == RelationType.Upgrade)
            {
                InstalledVersion = e.Version;
            }
        }

        protected virtual void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            LogInfo(e.Format($"{nameof(OnDetectPackageComplete)}: "));
            if (IsValidPackage(e.PackageId))
            {
                DetectedPackageState = e.State;
            }
        }

        protected virtual void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            LogInfo(e.Format($"{nameof(OnPlanComplete)}: "));
            if (e.Status >= 0)
            {
                Engine.Apply(WindowHandle);
            }
            else
            {
                OnApplyComplete(this, new ApplyCompleteEventArgs(e.Status, ApplyRestart.None));
            }
        }

        protected virtual void OnResolveSource(object sender, ResolveSourceEventArgs e)
        {
            // Packages that are not in the bundle (the runtimes) are downloaded from their DownloadUrl.
            if (!string.IsNullOrEmpty(e.DownloadSource))
            {
                e.Result = Result.Download;
            }

            LogInfo(e.Format($"{nameof(OnResolveSource)}: "));
        }

        protected virtual void OnExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            LogInfo(e.Format($"{nameof(OnExecutePackageBegin)}: "));
        }

        protected virtual void OnExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
        }

        protected virtual void OnExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            LogInfo(e.Format($"{nameof(OnExecuteMsiMessage)}: "));
        }

        protected virtual void OnError(object sender, ErrorEventArgs e)
        {
            LogError(e.Format($"{nameof(OnError)}: "));
        }

        protected virtual void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            LogInfo(e.Format($"{nameof(OnApplyComplete)}: "));
            ExitCode = e.Status >= 0 ? ErrorCode.Succeed : ErrorCode.Failed;

            if (ExitCode == ErrorCode.Succeed && _plannedAction == LaunchAction.Uninstall && RemoveAllAppSettings)
            {
                RemoveAppSettings();
            }
        }

        private void Plan(LaunchAction action)
        {
            _plannedAction = action;
            LogInfo($"{nameof(InstallerBase)}::{nameof(Plan)} - {action}");
            Engine.Plan(action);
        }

        private void RemoveAppSettings()
        {
            var settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GetStringVariable("APP_NAME"), GetStringVariable("APP_FOLDER"));
            try
            {
                if (Directory.Exists(settingsFolder))
                {
                    Directory.Delete(settingsFolder, recursive: true);
                }
            }
            catch (Exception ex)
            {
                LogError($"{nameof(InstallerBase)}::{nameof(RemoveAppSettings)} - {settingsFolder}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets IsDotNetRuntimeInstalled_[platform], the detect condition of each chained runtime package,
        /// from the runtime versions the .NET installers register.
        /// </summary>
        private void SetDotNetRuntimeVariables()
        {
            var platforms = new[] { ("x86", "x86"), ("x64", "x64"), ("ARM", "arm64") };
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                foreach (var (platform, architecture) in platforms)
                {
                    using (var key = localMachine.OpenSubKey($@"SOFTWARE\dotnet\Setup\InstalledVersions\{architecture}\sharedfx\Microsoft.WindowsDesktop.App"))
                    {
                        var installed = key?.GetValueNames().Any(version => version.StartsWith(DotNetRuntimeMajorVersion, StringComparison.Ordinal)) ?? false;
                        Engine.NumericVariables[$"IsDotNetRuntimeInstalled_{platform}"] = installed ? 1 : 0;
                    }
                }
            }
        }

        /// <summary>
        /// This machine's platform as the package builder names it (x86, x64, ARM).
        /// </summary>
        private static string CurrentPlatform
        {
            get
            {
                switch (RuntimeInformation.OSArchitecture)
                {
                    case Architecture.Arm64:
                        return "ARM";
                    case Architecture.X64:
                        return "x64";
                    default:
                        return "x86";
                }
            }
        }
    }
}
