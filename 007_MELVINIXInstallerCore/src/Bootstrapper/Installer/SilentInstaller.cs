/*
 * Runs the bootstrapper without UI. After validation and Init, it waits for package detection,
 * then installs when the package is absent or uninstalls when a different version is present. It
 * then blocks until apply completes. Two AutoResetEvents link Run to the engine callbacks that
 * signal detection and apply completion. Because they stay signalled until consumed, a callback
 * that fires before Run starts waiting is not lost.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Bootstrapper.Installer
{
    public sealed class SilentInstaller : InstallerBase, IInstaller
    {
        private readonly AutoResetEvent PackageDetectCompletedEvent;
        private readonly AutoResetEvent ApplyCompletedEvent;
        private PackageState PackageInstalledState;

        public SilentInstaller(IBootstrapperApplication bootstrapper)
            : base(bootstrapper)
        {
            PackageDetectCompletedEvent = new AutoResetEvent(false);
            ApplyCompletedEvent = new AutoResetEvent(false);
            // Sets the base class's InstallerCommand to quiet, no-restart switches.
            InstallerCommand = "/q /norestart";
        }

        public async Task<ErrorCode> Run()
        {
            var validation = PreInitValidation();

            if (validation == ErrorCode.OsNotSupported)
            {
                return validation;
            }

            Init();

            if (!IsInitialized)
            {
                LogError($"{nameof(SilentInstaller)}::{nameof(Run)} - Initialization failed.");
                return ErrorCode.Failed;
            }

            // Fails if no valid package reports detection within two minutes;
            // PackageInstalledState means something only after this wait succeeds.
            var isDetectCompleted = PackageDetectCompletedEvent.WaitOne(TimeSpan.FromMinutes(2));
            if (!isDetectCompleted)
            {
                LogError($"{nameof(SilentInstaller)}::{nameof(Run)} - Package detection is not completed within 2 minutes");
                return ErrorCode.Failed;
            }

            var shouldWaitForCompletion = false;
            // Any other state, or a present package of the same version, does nothing and returns
            // ExitCode at once.
            switch (PackageInstalledState)
            {
                case PackageState.Absent:
                    shouldWaitForCompletion = true;
                    InstallExecute();
                    break;

                case PackageState.Present:
                    if (!IsVersionAlreadyInstalled)
                    {
                        shouldWaitForCompletion = true;
                        RemoveAllAppSettings = true;

                        await UninstallExecuteAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }
                    break;
            }

            if (shouldWaitForCompletion)
            {
                // Waits without a timeout, relying on OnApplyComplete to signal in every case.
                ApplyCompletedEvent.WaitOne();
            }

            return ExitCode;
        }

        protected override void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            try
            {
                base.OnApplyComplete(sender, e);
            }
            finally
            {
                // Set in finally so that Run is released even if the base handler throws.
                ApplyCompletedEvent.Set();
            }
        }

        protected override void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            base.OnDetectPackageComplete(sender, e);
            // Only the valid package's result is recorded and signals Run; callbacks for other
            // packages are ignored.
            if (IsValidPackage(e.PackageId))
            {
                PackageInstalledState = e.State;
                PackageDetectCompletedEvent.Set();
            }
        }
    }
}
