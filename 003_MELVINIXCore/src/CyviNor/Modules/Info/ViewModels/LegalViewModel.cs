/*
 * Backs the legal screen with four commands, each opening a document through
 * ProcessUtils.LaunchUrl. The commands are created lazily on first access and cached for the
 * instance. Each action records a telemetry event after a successful launch; any exception is
 * logged at debug level and swallowed, so nothing reaches the caller.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Helpers;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.IO;
using UILib.Utils;
using Logger = Microsoft.Extensions.Logging.ILogger;

namespace CyviNor.Modules.Info.ViewModels
{

    public class LegalViewModel : BindableBase
    {
        #region Members

        private readonly ITelemetryService _telemetryService;
        private readonly Logger _logger;
        private DelegateCommand _gotoTermsOfServiceCommand;
        private DelegateCommand _gotoLicenseCommand = null;
        private DelegateCommand _gotoExportPolicyCommand;
        private DelegateCommand _gotoPrivacyPolicyCommand = null;

        #endregion

        #region Constructor

        public LegalViewModel(ILoggerProvider loggerProvider, ITelemetryService telemetryService)
        {
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));

            _logger = loggerProvider.CreateLogger(nameof(LegalViewModel));
            _telemetryService = telemetryService;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Each getter builds its command only once and returns the same instance afterwards.
        /// </summary>
        public DelegateCommand GoToTermsOfServiceCommand => _gotoTermsOfServiceCommand ?? (_gotoTermsOfServiceCommand = new DelegateCommand(GoToTermsOfService));

        public DelegateCommand GoToLicenseCommand => _gotoLicenseCommand ?? (_gotoLicenseCommand = new DelegateCommand(GoToLicense));

        public DelegateCommand GoToExportPolicyCommand => _gotoExportPolicyCommand ?? (_gotoExportPolicyCommand = new DelegateCommand(GoToExportPolicy));

        public DelegateCommand GoToPrivacyPolicyCommand => _gotoPrivacyPolicyCommand ?? (_gotoPrivacyPolicyCommand = new DelegateCommand(GoToPrivacyPolicy));

        /// <summary>
        /// Recomputed on every read by joining the application directory with the file name
        /// returned for the "LicensesFile" resource key.
        /// </summary>
        public string LicensesPath => Path.Combine(PathHelper.GetApplicationDirectory(), ResourceHelper.GetLocalizedResource<string>("LicensesFile"));

        #endregion

        #region Methods

        public void GoToTermsOfService()
        {
            // Because the telemetry call is inside the try, the event is recorded only when the
            // launch did not throw. A telemetry failure is logged as if the launch had failed.
            try
            {
                ProcessUtils.LaunchUrl(Strings.TermsOfServiceURL);
                _telemetryService.RecordEvent("Launch Terms Of Service");
            }
            catch
            {
                _logger.LogDebug("Couldn't launch TOS. You're most likely in debug mode.");
                return;
            }
        }

        public void GoToLicense()
        {
            try
            {
                // Unlike the other three actions, this opens a local file path rather than a URL
                // from Strings.
                ProcessUtils.LaunchUrl(LicensesPath);

                _telemetryService.RecordEvent("Launch License");
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Couldn't launch licenses. You're most likely in debug mode.");
                return;
            }
        }

        public void GoToExportPolicy()
        {
            try
            {
                // Follows the same launch-then-record pattern as GoToTermsOfService.
                ProcessUtils.LaunchUrl(Strings.ExportPolicyUrl);
                _telemetryService.RecordEvent("Launch Export Policy");
            }
            catch
            {
                _logger.LogDebug("Couldn't launch Export Policy. You're most likely in debug mode.");
                return;
            }
        }

        public void GoToPrivacyPolicy()
        {
            try
            {
                ProcessUtils.LaunchUrl(Strings.PrivacyPolicyUrl);
                _telemetryService.RecordEvent("Launch Privacy Policy");
            }
            catch
            {
                _logger.LogDebug("Couldn't launch Privacy Policy. You're most likely in debug mode.");
                return;
            }
        }

        #endregion
    }
}
