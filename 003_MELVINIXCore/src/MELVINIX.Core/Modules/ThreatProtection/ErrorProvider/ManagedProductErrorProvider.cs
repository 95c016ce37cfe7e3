/*
 * Maps installer exit codes from the managed product, paired with the request that produced them,
 * to localized title and description keys plus retry or support buttons. A fixed map of
 * code/request pairs supplies the text, and pairs missing from it fall back to a generic
 * installation error. Buttons are chosen mostly by exit code alone, so an unmapped pair can still
 * offer a retry. Results are kept in a thread-safe cache that is filled on first lookup with every
 * mapped pair and then grows as other pairs are requested.
 */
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
        /// <summary>
        /// Keyed on both exit code and request, so the same code can read differently per request.
        /// A null request is a key of its own and matches only callers that pass no RequestAction.
        /// </summary>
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
            // _messages is assigned on the line above because BuildCache and CreateErrorInfo both
            // read it. The Lazy defers building the cache until the first GetErrorInfo call.
            _lazyCache = new Lazy<ConcurrentDictionary<(InstallerExitCode, RequestAction?), ErrorInfo>>(BuildCache);
        }

        public override ErrorInfo GetError(object code, params object[] args) {
            // Only a boxed InstallerExitCode is accepted; any other code type, or null, throws
            // ArgumentException.
            if (code is not InstallerExitCode exitCode)
                throw new ArgumentException($"Invalid error code type for {Source}", nameof(code));

            // The first extra argument is read as the request, and it becomes null if missing,
            // null or not a RequestAction. For example, GetError(InstallerExitCode.Failed,
            // RequestAction.Uninstall) yields the key (Failed, Uninstall), while
            // GetError(InstallerExitCode.Failed, "x") yields (Failed, null).
            var requestAction = args.Length > 0 ? args[0] as RequestAction? : null;

            return GetErrorInfo(exitCode, requestAction);
        }

        public ErrorInfo GetErrorInfo(InstallerExitCode code,
            RequestAction? requestAction) {
            // The value argument is evaluated before the lookup, so CreateErrorInfo runs and
            // builds fresh actions on every call, yet only the first instance stored for a key is
            // returned. Callers asking for the same key therefore share one ErrorInfo and its
            // actions, including their busy state and token source.
            return _lazyCache.Value.GetOrAdd(
                (code, requestAction),
                CreateErrorInfo(code, requestAction)
            );
        }

        /// <summary>
        /// Runs once, on the first access to _lazyCache.Value; under Lazy's default thread-safety
        /// mode, concurrent first callers wait for this single build.
        /// </summary>
        private ConcurrentDictionary<(InstallerExitCode, RequestAction?), ErrorInfo> BuildCache() {
            var cache = new ConcurrentDictionary<(InstallerExitCode, RequestAction?), ErrorInfo>();

            // Pre-creates an entry for each mapped pair. A pair whose creation throws is logged
            // and left out, so GetErrorInfo creates it on demand later.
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

        /// <summary>
        /// Text keys per pair. An empty description key marks title-only entries such as
        /// cancellation and reboot. Several codes share one pair of keys, e.g. DiskFull,
        /// NotEnoughSpace and OutOfSpace under Install.
        /// </summary>
        private Dictionary<(InstallerExitCode Code, RequestAction? Request), (string TitleKey, string DescriptionKey)> BuildMessageMap() {
            return new() {
                { (InstallerExitCode.ServiceStopped, null), ("ServiceStoppedError", "ServiceStoppedErrorAction") },

                // Uninstall Failures (Action = UNINSTALL)
                { (InstallerExitCode.Failed, RequestAction.Uninstall), ("FailedUninstallError", "FailedErrorAction") },

                // Install Failures (Action = INSTALL)
                { (InstallerExitCode.Failed, RequestAction.Install),      ("FailedInstallError", "FailedErrorAction") },

                { (InstallerExitCode.AlreadyInstalled, RequestAction.Install),       ("FailedInstallError", "FailedErrorAction") },

                { (InstallerExitCode.OSNotSupported, RequestAction.Install),              ("FailedInstallError", "FailedErrorAction") },

                { (InstallerExitCode.InvalidArguments, RequestAction.Install),                   ("ErrorInstallingThreatProtection", "PleaseContactSupport") },

                { (InstallerExitCode.MutexAlreadyAcquired, RequestAction.Install), ("ErrorInstallingThreatProtection", "PleaseContactSupport") },

                { (InstallerExitCode.ConnectionAborted, RequestAction.Install),         ("ErrorInstallingThreatProtection", "InstallingConnectionAbortedErrorAction") },

                // Install Download/Init Failures (Action = INSTALL)
                { (InstallerExitCode.PackageRejected, RequestAction.Install),            ("ErrorInstallingThreatProtection", "InstallingPackageRejectedErrorAction") },

                { (InstallerExitCode.PackageBlocked, RequestAction.Install),           ("ErrorInstallingThreatProtection", "InstallingPackageBlockedErrorAction") },

                { (InstallerExitCode.WindowsAccessDenied, RequestAction.Install),                       ("ErrorInstallingThreatProtection", "InstallingPackageBlockedErrorAction") },

                { (InstallerExitCode.InstallationAlreadyRunning, RequestAction.Install), ("InstallationAlreadyRunningError", "InstallationAlreadyRunningErrorAction") },

                // Other/Generic Failures (Action = INSTALL)
                { (InstallerExitCode.UserCanceled, RequestAction.Install), ("UserCancelledInstallation", string.Empty) },

                { (InstallerExitCode.DiskFull, RequestAction.Install),           ("NotEnoughSpaceError", "NotEnoughSpaceErrorAction") },

                { (InstallerExitCode.NotEnoughSpace, RequestAction.Install),          ("NotEnoughSpaceError", "NotEnoughSpaceErrorAction") },   

                { (InstallerExitCode.OutOfSpace, RequestAction.Install),          ("NotEnoughSpaceError", "NotEnoughSpaceErrorAction") },

                // Download
                { (InstallerExitCode.NetworkDisconnected, RequestAction.Install),           ("ErrorDownloadingThreatProtection", "ErrorDownloadingThreatProtectionAction") },      

                { (InstallerExitCode.ServerNotResolved, RequestAction.Install),              ("ErrorDownloadingThreatProtection", "ErrorDownloadingThreatProtectionAction") },

                { (InstallerExitCode.ServerUnreachable, RequestAction.Install),                 ("ErrorDownloadingThreatProtection", "ErrorDownloadingThreatProtectionAction") },

                { (InstallerExitCode.FileQuarantined, RequestAction.Install),                  ("ErrorDownloadingThreatProtection", "DownloadBlockedByAntivirusErrorAction") },

                // User Interaction/Cancellation
                { (InstallerExitCode.OperationCancelled, RequestAction.Install), ("UserCancelledInstallation", string.Empty) },

                { (InstallerExitCode.UserExited, RequestAction.Install),            ("UserCancelledInstallation", string.Empty) },
                // Reboot Required
                { (InstallerExitCode.RebootInitialized, RequestAction.Install),                   ("RebootRequiredThreatProtection", string.Empty) },

                { (InstallerExitCode.RebootRequired, RequestAction.Install),                   ("RebootRequiredThreatProtection", string.Empty) },

                { (InstallerExitCode.RebootInitialized, RequestAction.Update),                   ("RebootRequiredThreatProtection", string.Empty) },

                { (InstallerExitCode.RebootRequired, RequestAction.Update),                   ("RebootRequiredThreatProtection", string.Empty) },

                // Conflict Errors
                { (InstallerExitCode.ConflictingDrivers, RequestAction.Install),                 ("ConflictingDriversError", "ConflictingDriversErrorAction") },

                // Installation Internal Errors
                { (InstallerExitCode.ErrorInstallFailure, RequestAction.Install),              ("InstallationThreatProtectionInternalError", "PleaseContactSupport") },

                // Uninstall/Download/General Errors
                { (InstallerExitCode.InitializationError, null),                 ("AgentStartError", "ContactSupportForHelpAction") },

                { (InstallerExitCode.Unknown, RequestAction.Install),              ("ErrorInstallingThreatProtection", "FailedErrorAction") },

                { (InstallerExitCode.RebootRequiredServiceMarkedForDeletion, null),      ("RestartForThreatProtectionPro", string.Empty) }
            };
        }

        private ErrorInfo CreateErrorInfo(InstallerExitCode code, RequestAction? requestAction) {
            // Pairs absent from the map get the generic installation-error title and support
            // description. For example, (ServiceStopped, Install) is absent because ServiceStopped
            // is mapped only with a null request. hasError records whether a mapping existed and
            // affects only the default switch arm.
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

        /// <summary>
        /// Buttons are picked by exit code. The request matters only for Failed and
        /// AlreadyInstalled, where anything other than Install, including null or Update, gives the
        /// Uninstall button. ServiceNotActive has no map entry, so it pairs the generic title with
        /// a restart button. Install retries and restarts are async and show a busy state;
        /// ContactSupport is synchronous. Unlisted codes fall to the last arm: a mapped pair gets
        /// no button (e.g. UserCanceled or RebootRequired), and an unmapped one gets
        /// ContactSupport.
        /// </summary>
        private IEnumerable<ErrorAction> GetErrorActions(InstallerExitCode code, RequestAction? requestAction, bool hasMappedMessage) {
            return code switch {
                InstallerExitCode.Failed or InstallerExitCode.AlreadyInstalled => 
                    requestAction == RequestAction.Install ? [CreateAsyncAction("Install", BusyPrimaryCenterButtonKey, (t) => _managedProductService.InstallProductAsync(ProductAccess.WebProtection, cancellationToken: t))]
                        : [CreateAsyncAction("Uninstall", BusyPrimaryCenterButtonKey, (t) => _managedProductService.UninstallProductAsync(ProductAccess.WebProtection, cancellationToken: t))]

                , InstallerExitCode.ServiceStopped =>
                    [CreateAsyncAction("RestartThreatProtectionPro", BusyPrimaryCenterButtonKey, (_) => _errorActionHandler.StartServiceAsync(true))]

                , InstallerExitCode.ServiceNotActive =>
                    [CreateAsyncAction("RestartThreatProtectionPro", BusyPrimaryCenterButtonKey, (_) => _errorActionHandler.StartServiceAsync(true))]

                , InstallerExitCode.WindowsAccessDenied or InstallerExitCode.OutOfSpace or InstallerExitCode.PackageBlocked
                  or InstallerExitCode.InstallationAlreadyRunning or InstallerExitCode.NetworkDisconnected or InstallerExitCode.ServerUnreachable
                  or InstallerExitCode.ConnectionAborted or InstallerExitCode.ServerNotResolved or InstallerExitCode.Unknown
                  or InstallerExitCode.DiskFull or InstallerExitCode.NotEnoughSpace or InstallerExitCode.PackageRejected
                  or InstallerExitCode.ConflictingDrivers or InstallerExitCode.FileQuarantined =>
                    [CreateAsyncAction("Install", BusyPrimaryCenterButtonKey, (t) => _managedProductService.InstallProductAsync(ProductAccess.WebProtection, cancellationToken: t))]
                
                , InstallerExitCode.MutexAlreadyAcquired or InstallerExitCode.InitializationError or InstallerExitCode.InvalidArguments
                  or InstallerExitCode.ErrorInstallFailure or InstallerExitCode.OSNotSupported =>
                    [CreateAction("ContactSupport", DefaultButtonStyleKey, _errorActionHandler.ContactSupport)]

                , _ => hasMappedMessage ? [] : [CreateAction("ContactSupport", DefaultButtonStyleKey, _errorActionHandler.ContactSupport)]
            };
        }
    }
}
