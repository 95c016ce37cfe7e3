using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.ThreatProtection.Enums;
using CyviNor.Model;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.ErrorProvider
{
    public sealed class ManagedProductErrorProvider : ErrorProvider
    {
        private readonly Dictionary<(InstallerExitCode Code, RequestAction? Request), (string TitleKey, string DescriptionKey)> _messages;

        private readonly IManagedProductService _managedProductService;
        private readonly ErrorActionHandler _errorActionHandler;
        private readonly Lazy<ConcurrentDictionary<(InstallerExitCode Code, RequestAction? Request), ErrorInfo>> _lazyCache = new Lazy<ConcurrentDictionary<(InstallerExitCode Code, RequestAction? Request), ErrorInfo>>();

        public override ErrorSource Source => ErrorSource.ManagedProduct;

        public ManagedProductErrorProvider(IManagedProductService managedProductService,
            ILoggerProvider loggerProvider,
            ErrorActionHandler errorActionHandler) : base(loggerProvider)
        {
            Guard.Requires.NotNull(managedProductService);
            Guard.Requires.NotNull(errorActionHandler);

            _managedProductService = managedProductService;
            _errorActionHandler = errorActionHandler;

            _messages = BuildMessageMap();
            _lazyCache = new Lazy<ConcurrentDictionary<(InstallerExitCode, RequestAction?), ErrorInfo>>(BuildCache);
        }

        public override ErrorInfo GetError(object code, params object[] args) {
            if (code is not InstallerExitCode exitCode)
                throw new ArgumentException($"Invalid error code type for {Source}", nameof(code));

            var requestAction = args.Length > 0 ? args[0] as RequestAction? : null;

            return GetErrorInfo(exitCode, requestAction);
        }

        public ErrorInfo GetErrorInfo(InstallerExitCode code,
            RequestAction? requestAction) {
            return _lazyCache.Value.GetOrAdd(
                (code, requestAction),
                CreateErrorInfo(code, requestAction)
            );
        }

        private ConcurrentDictionary<(InstallerExitCode, RequestAction?), ErrorInfo> BuildCache() {
            var cache = new ConcurrentDictionary<(InstallerExitCode, RequestAction?), ErrorInfo>();

            foreach (var key in _messages.Keys) {
                try {
                    cache[key] = CreateErrorInfo(key.Code, key.Request);
                }
                catch (Exception ex) {
                    Logger.LogWarning(ex,
                        "Failed to create ErrorInfo for InstallerExitCode={ExitCode}, RequestAction={RequestAction}",
                        key.Code,
                        key.Request);
                }
            }

            return cache;
        }

        private Dictionary<(InstallerExitCode Code, RequestAction? Request), (string TitleKey, string DescriptionKey)> BuildMessageMap() {
            return new() {
                { (InstallerExitCode.E_THREAT_PROTECTION_SERVICE_STOPPED, null), ("ServiceStoppedError", "ServiceStoppedErrorAction") },

                // Uninstall Failures (Action = UNINSTALL)
                { (InstallerExitCode.E_THREAT_PROTECTION_UNINSTALL_FAILED, RequestAction.UNINSTALL), ("FailedUninstallError", "FailedErrorAction") },

                // Install Failures (Action = INSTALL)
                { (InstallerExitCode.E_THREAT_PROTECTION_UNINSTALL_FAILED, RequestAction.INSTALL),      ("FailedInstallError", "FailedErrorAction") },

                { (InstallerExitCode.ERROR_APPLICATION_ALREADY_INSTALLED, RequestAction.INSTALL),       ("FailedInstallError", "FailedErrorAction") },

                { (InstallerExitCode.ERROR_OFFLINE_INSTALLER_ONLY, RequestAction.INSTALL),              ("FailedInstallError", "FailedErrorAction") },

                { (InstallerExitCode.ERROR_INVALID_PARAMETER, RequestAction.INSTALL),                   ("ErrorInstallingThreatProtection", "PleaseContactSupport") },

                { (InstallerExitCode.ERROR_SERVICE_ALREADY_RUNNING, RequestAction.INSTALL), ("ErrorInstallingThreatProtection", "PleaseContactSupport") },

                { (InstallerExitCode.ERROR_INTERNET_CONNECTION_ABORTED, RequestAction.INSTALL),         ("ErrorInstallingThreatProtection", "InstallingConnectionAbortedErrorAction") },

                // Install Download/Init Failures (Action = INSTALL)
                { (InstallerExitCode.ERROR_INSTALL_PACKAGE_REJECTED, RequestAction.INSTALL),            ("ErrorInstallingThreatProtection", "InstallingPackageRejectedErrorAction") },

                { (InstallerExitCode.ERROR_ACCESS_DISABLED_BY_POLICY, RequestAction.INSTALL),           ("ErrorInstallingThreatProtection", "InstallingPackageBlockedErrorAction") },

                { (InstallerExitCode.ERROR_ACCESS_DENIED, RequestAction.INSTALL),                       ("ErrorInstallingThreatProtection", "InstallingPackageBlockedErrorAction") },

                { (InstallerExitCode.ERROR_INSTALLATION_ALREADY_RUNNING, RequestAction.INSTALL), ("InstallationAlreadyRunningError", "InstallationAlreadyRunningErrorAction") },

                // Other/Generic Failures (Action = INSTALL)
                { (InstallerExitCode.ERROR_INSTALL_USEREXIT, RequestAction.INSTALL), ("UserCancelledInstallation", string.Empty) },

                { (InstallerExitCode.ERROR_DISK_FULL, RequestAction.INSTALL),           ("NotEnoughSpaceError", "NotEnoughSpaceErrorAction") },

                { (InstallerExitCode.ERROR_USER_MANAGED_DISK_FULL, RequestAction.INSTALL),          ("NotEnoughSpaceError", "NotEnoughSpaceErrorAction") },   

                { (InstallerExitCode.E_DISK_FULL, RequestAction.INSTALL),          ("NotEnoughSpaceError", "NotEnoughSpaceErrorAction") },

                // Download
                { (InstallerExitCode.ERROR_NETWORK_CONNECTION_FAILED, RequestAction.INSTALL),           ("ErrorDownloadingThreatProtection", "ErrorDownloadingThreatProtectionAction") },      

                { (InstallerExitCode.ERROR_NETWORK_HOST_NOT_FOUND, RequestAction.INSTALL),              ("ErrorDownloadingThreatProtection", "ErrorDownloadingThreatProtectionAction") },

                { (InstallerExitCode.ERROR_NETWORK_UNREACHABLE, RequestAction.INSTALL),                 ("ErrorDownloadingThreatProtection", "ErrorDownloadingThreatProtectionAction") },

                { (InstallerExitCode.ERROR_DOWNLOAD_NOT_FOUND, RequestAction.INSTALL),                  ("ErrorDownloadingThreatProtection", "DownloadBlockedByAntivirusErrorAction") },

                // User Interaction/Cancellation
                { (InstallerExitCode.ERROR_DOWNLOAD_CANCELLED, RequestAction.INSTALL), ("UserCancelledInstallation", string.Empty) },

                { (InstallerExitCode.E_INSTALL_USEREXIT, RequestAction.INSTALL),            ("UserCancelledInstallation", string.Empty) },
                // Reboot Required
                { (InstallerExitCode.SUCCESS_REBOOT_INITIATED, RequestAction.INSTALL),                   ("RebootRequiredThreatProtection", string.Empty) },

                { (InstallerExitCode.SUCCESS_REBOOT_REQUIRED, RequestAction.INSTALL),                   ("RebootRequiredThreatProtection", string.Empty) },

                { (InstallerExitCode.SUCCESS_REBOOT_INITIATED, RequestAction.UPDATE),                   ("RebootRequiredThreatProtection", string.Empty) },

                { (InstallerExitCode.SUCCESS_REBOOT_REQUIRED, RequestAction.UPDATE),                   ("RebootRequiredThreatProtection", string.Empty) },

                // Conflict Errors
                { (InstallerExitCode.ERROR_CONFLICTING_DRIVERS, RequestAction.INSTALL),                 ("ConflictingDriversError", "ConflictingDriversErrorAction") },

                // Installation Internal Errors
                { (InstallerExitCode.ERROR_INSTALL_FAILURE, RequestAction.INSTALL),              ("InstallationThreatProtectionInternalError", "PleaseContactSupport") },

                // Uninstall/Download/General Errors
                { (InstallerExitCode.ERROR_OPTION_NOT_AVAILABLE, null),                 ("AgentStartError", "ContactSupportForHelpAction") },

                { (InstallerExitCode.ERROR_UNKNOWN_ERROR, RequestAction.INSTALL),              ("ErrorInstallingThreatProtection", "FailedErrorAction") },

                { (InstallerExitCode.ERROR_SERVICE_MARKED_FOR_DELETE, null),      ("RestartForThreatProtectionPro", string.Empty) }
            };
        }

        private ErrorInfo CreateErrorInfo(InstallerExitCode code, RequestAction? requestAction) {
            var hasError = _messages.TryGetValue((code, requestAction), out var value);

            var (titleKey, descriptionKey) = hasError
                ? (value.TitleKey, value.DescriptionKey)
                : ("ErrorInstallingThreatProtection", "PleaseContactSupport");

            return new ErrorInfo {
                TitleKey = titleKey,
                DescriptionKey = descriptionKey,
                Actions = GetErrorActions(code, requestAction, hasError)
            };
        }

        private IEnumerable<ErrorAction> GetErrorActions(InstallerExitCode code, RequestAction? requestAction, bool hasMappedMessage) {
            return code switch {
                InstallerExitCode.E_THREAT_PROTECTION_UNINSTALL_FAILED or InstallerExitCode.ERROR_APPLICATION_ALREADY_INSTALLED => 
                    requestAction == RequestAction.INSTALL ? [CreateAsyncAction("Install", BusyPrimaryCenterButtonKey, (t) => _managedProductService.InstallProductAsync(cancellationToken: t))]
                        : [CreateAsyncAction("Uninstall", BusyPrimaryCenterButtonKey, (t) => _managedProductService.UninstallProductAsync(cancellationToken: t))]

                , InstallerExitCode.E_THREAT_PROTECTION_SERVICE_STOPPED =>
                    [CreateAsyncAction("RestartThreatProtectionPro", BusyPrimaryCenterButtonKey, (_) => _errorActionHandler.StartServiceAsync(true))]

                , InstallerExitCode.ERROR_SERVICE_NOT_ACTIVE =>
                    [CreateAsyncAction("RestartThreatProtectionPro", BusyPrimaryCenterButtonKey, (_) => _errorActionHandler.StartServiceAsync(true))]

                , InstallerExitCode.ERROR_ACCESS_DENIED or InstallerExitCode.E_DISK_FULL or InstallerExitCode.ERROR_ACCESS_DISABLED_BY_POLICY
                  or InstallerExitCode.ERROR_INSTALLATION_ALREADY_RUNNING or InstallerExitCode.ERROR_NETWORK_CONNECTION_FAILED or InstallerExitCode.ERROR_NETWORK_UNREACHABLE
                  or InstallerExitCode.ERROR_INTERNET_CONNECTION_ABORTED or InstallerExitCode.ERROR_NETWORK_HOST_NOT_FOUND or InstallerExitCode.ERROR_UNKNOWN_ERROR
                  or InstallerExitCode.ERROR_DISK_FULL or InstallerExitCode.ERROR_USER_MANAGED_DISK_FULL or InstallerExitCode.ERROR_INSTALL_PACKAGE_REJECTED
                  or InstallerExitCode.ERROR_CONFLICTING_DRIVERS or InstallerExitCode.ERROR_DOWNLOAD_NOT_FOUND =>
                    [CreateAsyncAction("Install", BusyPrimaryCenterButtonKey, (t) => _managedProductService.InstallProductAsync(cancellationToken: t))]
                
                , InstallerExitCode.ERROR_SERVICE_ALREADY_RUNNING or InstallerExitCode.ERROR_OPTION_NOT_AVAILABLE or InstallerExitCode.ERROR_INVALID_PARAMETER
                  or InstallerExitCode.ERROR_INSTALL_FAILURE or InstallerExitCode.ERROR_OFFLINE_INSTALLER_ONLY =>
                    [CreateAction("ContactSupport", DefaultButtonStyleKey, _errorActionHandler.ContactSupport)]

                , _ => hasMappedMessage ? [] : [CreateAction("ContactSupport", DefaultButtonStyleKey, _errorActionHandler.ContactSupport)]
            };
        }
    }
}
