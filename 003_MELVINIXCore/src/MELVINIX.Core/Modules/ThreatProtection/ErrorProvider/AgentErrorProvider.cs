/*
 * Maps agent-service error codes to what the user sees: resource key names for a title and a
 * description, plus the buttons offered to resolve the error. GetError checks the code's runtime
 * type and forwards to GetErrorInfo, which serves ErrorInfo objects from a lazily built,
 * thread-safe cache. The first access pre-builds entries for every code in the message table, and
 * any other code is built on demand through the same CreateErrorInfo. The button actions only run
 * when clicked, and then call into the threat protection service, the error action handler, the
 * managed product service or the event aggregator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Prism.Events;
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.ThreatProtection;
using MELVINIX.ThreatProtection.Enums;
using CyviNor.Model;
using CyviNor.ViewModels;
using Microsoft.Extensions.Logging;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.ErrorProvider;

public sealed class AgentErrorProvider : ErrorProvider
{
    // Dictionary of error codes and their corresponding title/description keys
    private static readonly ImmutableDictionary<AgentServiceErrorCodes, (string title, string description)> _agentMessages =
        new Dictionary<AgentServiceErrorCodes, (string title, string description)>
        {
            {AgentServiceErrorCodes.AgentConnectionFailure, (nameof(Strings.ThereWasAnError), nameof(Strings.PleaseCheckInternetConnection))},
            {AgentServiceErrorCodes.AgentFileSystemFailure, (nameof(Strings.NotEnoughSpaceThreatInformation), nameof(Strings.NotEnoughSpaceErrorAction))},
            {AgentServiceErrorCodes.AgentDefinitionFailure, (nameof(Strings.ErrorDownloadThreatInformation), nameof(Strings.ErrorDownloadingThreatProtectionAction))},
            {AgentServiceErrorCodes.AgentSdkFailure, (nameof(Strings.ErrorDownloadThreatInformation), nameof(Strings.PleaseContactSupport))},
            {AgentServiceErrorCodes.LicenseValidationFailed, (nameof(Strings.ProblemStartingAntivirus), nameof(Strings.TryAgainOrContanctSupport))},
            {AgentServiceErrorCodes.AgentServiceNotRunning, (nameof(Strings.ThreatProtectionUninstalled), nameof(Strings.ReinstallThreatProtection))}
        }.ToImmutableDictionary();

    /// <summary>
    /// Created on the first GetErrorInfo call. Lazy's default thread-safety mode runs BuildCache
    /// once even if several callers arrive together, and the concurrent dictionary lets later
    /// GetOrAdd calls add unmapped codes from any thread.
    /// </summary>
    private readonly Lazy<ConcurrentDictionary<AgentServiceErrorCodes, ErrorInfo>> _lazyCache;
    private readonly ThreatProtectionService _threatProtectionService;
    private readonly ErrorActionHandler _errorActionHandler;
    private readonly IShellViewModel _shellViewModel;
    private readonly IManagedProductService _managedProductService;
    private readonly IEventAggregator _eventAggregator;

    public AgentErrorProvider(ThreatProtectionService threatProtectionService, ILoggerProvider loggerProvider, ErrorActionHandler errorActionHandler, IShellViewModel shellViewModel, IManagedProductService managedProductService, IEventAggregator eventAggregator) : base(loggerProvider)
    {
        // Every dependency except the logger provider is rejected here when null; the logger
        // provider goes to the base class.
        Guard.Requires.NotNull(threatProtectionService, nameof(threatProtectionService));
        Guard.Requires.NotNull(errorActionHandler, nameof(errorActionHandler));
        Guard.Requires.NotNull(shellViewModel, nameof(shellViewModel));
        Guard.Requires.NotNull(managedProductService, nameof(managedProductService));
        Guard.Requires.NotNull(eventAggregator, nameof(eventAggregator));
        _threatProtectionService = threatProtectionService;
        _errorActionHandler = errorActionHandler;
        _managedProductService = managedProductService;
        _lazyCache = new Lazy<ConcurrentDictionary<AgentServiceErrorCodes, ErrorInfo>>(BuildCache);
        _shellViewModel = shellViewModel;
        _eventAggregator = eventAggregator;
    }

    public override ErrorSource Source => ErrorSource.AgentService;

    /// <summary>
    /// Gets the error information for the specified agent error code.
    /// </summary>
    /// <param name="code">The agent error code.</param>
    /// <param name="args">Additional arguments (not used in this provider).</param>
    /// <returns>Error information containing title, description, and applicable actions.</returns>
    /// <exception cref="ArgumentException">Thrown when an error code of the wrong type is provided.</exception>
    public override ErrorInfo GetError(object code, params object?[] args)
    {
        // Only a value whose runtime type is AgentServiceErrorCodes passes; anything else,
        // including null, throws. The args array is ignored.
        if (code is not AgentServiceErrorCodes typedCode)
        {
            throw new ArgumentException($"Invalid error code type for {Source}", nameof(code));
        }

        return GetErrorInfo(typedCode);
    }

    // Strongly typed overload for direct usage with AgentServiceErrorCodes
    public ErrorInfo GetErrorInfo(AgentServiceErrorCodes code)
    {
        // The first call triggers BuildCache. Codes outside the message table are created by
        // CreateErrorInfo and stored. Under a race GetOrAdd may call the factory more than once
        // for the same code, but only one ErrorInfo is kept and returned to all callers.
        return _lazyCache.Value.GetOrAdd(code, CreateErrorInfo);
    }
    /// <summary>
    /// A code whose creation throws is logged and left out. It is then retried through GetOrAdd on
    /// its next request, and at that point the exception reaches the caller instead of being
    /// logged.
    /// </summary>
    private ConcurrentDictionary<AgentServiceErrorCodes, ErrorInfo> BuildCache()
    {
        var cache = new ConcurrentDictionary<AgentServiceErrorCodes, ErrorInfo>();
        foreach (var code in _agentMessages.Keys)
        {
            try { cache[code] = CreateErrorInfo(code); }
            catch (Exception ex) { Logger.LogWarning(ex, "Failed to create ErrorInfo for AgentErrorCode={code}", code); }
        }
        return cache;
    }

    private ErrorInfo CreateErrorInfo(AgentServiceErrorCodes code)
    {
        // Get the message info from the dictionary or use a default
        if (!_agentMessages.TryGetValue(code, out var messageInfo))
        {
            // Fallback example: a code missing from the table gets the ThereWasAnError title and
            // the PleaseCheckInternetConnection description. The default arm of GetActions then
            // gives it a single Try Again button.
            Logger.LogWarning("No agent mapping found for {Code}", code);
            messageInfo = (nameof(Strings.ThereWasAnError), nameof(Strings.PleaseCheckInternetConnection));
        }

        return new ErrorInfo
        {
            TitleKey = messageInfo.title,
            DescriptionKey = messageInfo.description,
            Actions = GetActions(code)
        };
    }

    // Helper method to create appropriate actions based on agent error code
    private IEnumerable<ErrorAction> GetActions(AgentServiceErrorCodes code)
    {
        // Each code yields exactly one action. Connection, file-system and definition failures,
        // and any unlisted code, share Try Again. An SDK failure opens the support page. A license
        // failure gets the retry-license variant. A service that is not running gets an install
        // action for the WebProtection product, which receives the action's cancellation token.
        return code switch
        {
            AgentServiceErrorCodes.AgentConnectionFailure or
            AgentServiceErrorCodes.AgentFileSystemFailure or
            AgentServiceErrorCodes.AgentDefinitionFailure => [CreateTryAgainAction()],
            AgentServiceErrorCodes.AgentSdkFailure => [CreateAction(nameof(Strings.ContactSupport), DefaultButtonStyleKey, _errorActionHandler.ContactSupport)],
            AgentServiceErrorCodes.LicenseValidationFailed => [CreateRetryLicenseAction()],
            AgentServiceErrorCodes.AgentServiceNotRunning => [CreateAsyncAction(
                nameof(Strings.InstallThreatProtection),
                BusyPrimaryCenterButtonKey,
                token => _managedProductService.InstallProductAsync(ProductAccess.WebProtection, token))],
            _ => [CreateTryAgainAction()]
        };
    }

    // Creates a standard "Try Again" action that restarts the definitions download.
    private ErrorAction CreateTryAgainAction()
    {
        // The button reports success exactly when StartUpdateAsync returns a successful result.
        // ConfigureAwait(false) lets the continuation run off the caller's synchronization
        // context.
        return CreateAsyncAction(
            nameof(Strings.TryAgain),
            BusyPrimaryCenterButtonKey,
            async token =>
            {
                var result = await _threatProtectionService.StartUpdateAsync(token).ConfigureAwait(false);
                return result.IsSuccess;
            });
    }

    // Creates a "Try Again" action for license validation failures.
    // This action restarts the definitions download and navigates to the retry-license tab.
    // If the download cannot be restarted, the action shows the download error and
    // navigates to the retry-license view only.
    private ErrorAction CreateRetryLicenseAction()
    {
        // Declared before it is assigned so the lambda below can refer to the ErrorAction it
        // belongs to. The lambda only runs on click, after the assignment on the next statement,
        // so action is non-null by then.
        ErrorAction? action = null;

        action = CreateAsyncAction(
            nameof(Strings.TryAgain),
            BusyPrimaryCenterButtonKey,
            async token =>
            {
                var result = await _threatProtectionService.StartUpdateAsync(token).ConfigureAwait(false);
                // A null result counts as a failed restart rather than throwing.
                var restarted = result?.IsSuccess ?? false;

                if (!restarted)
                {
                    Logger.LogWarning("Could not restart the definitions download on Try Again retry. {Error}", result?.ErrorMessage);
                }

                // Cleared on success so a message left by an earlier failed click does not linger.
                // On failure it is set to the download-error key.
                action!.ErrorMessageKey = restarted ? null : nameof(Strings.ErrorDownloadingThreatProtectionAction);

                try
                {
                    if (restarted)
                    {
                        // On success the message ("ShowTabs", ["RetryLicense"]) is published. On
                        // failure ("RetryLicenseOnly") is published with no arguments. Both go on
                        // the same untyped PubSubEvent of tuples, so subscribers must match on the
                        // string.
                        _eventAggregator.GetEvent<PubSubEvent<(string, object[])>>().Publish(("ShowTabs", new object[] { "RetryLicense" }));
                    }
                    else
                    {
                        _eventAggregator.GetEvent<PubSubEvent<(string, object[])>>().Publish(("RetryLicenseOnly", Array.Empty<object>()));
                    }
                }
                catch (Exception ex)
                {
                    // A publish failure is only logged; the returned value still reflects whether
                    // the download restarted.
                    Logger.LogError(ex, "Failed to publish ThreatProtectionNavigationEvent on Try Again retry.");
                }

                return restarted;
            });

        return action;
    }
}
