/*
 * Runs install, update and uninstall of a managed product through an orchestrator client, and
 * turns each outcome into a boolean plus log and telemetry records. The three public operations
 * all go through one private pipeline. It reads the entitlement name and installation parameters
 * from the configuration provider, logs the start, records a "Triggered" event, builds a command
 * through the factory, runs it, and then sorts the result. Install and update calls that end in
 * success or AlreadyInstalled return true; every other result, and any timeout or exception inside
 * the try block, returns false. On the failure paths, installer logs may be parsed around the exit
 * code, and the context found is attached to the telemetry exception.
 */
using Microsoft.Extensions.Logging;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Installation;
using MELVINIX.Orchestrator.Core.Client;
using MELVINIX.Orchestrator.Core.Factories;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Product;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;

namespace MELVINIX.Orchestrator.Core.Services;

public class ProductOperationExecutor
{
    /// <summary>
    /// File-name prefixes handed to the log parser to pick which installer logs to read:
    /// WebProtection uses the first, and every other product access uses the second.
    /// </summary>
    private const string ThreatProtectionLogPrefix = "Threat_Protection";
    private const string CyviNorLogPrefix = "CyviNor";

    private readonly OrchestratorClient _orchestrator;
    private readonly IProductConfigurationProvider _productConfigurationProvider;
    private readonly OrchestratorCommandFactory _commandFactory;
    private readonly ILogger _logger;
    private readonly ITelemetryService _telemetryService;
    /// <summary>
    /// Built in the constructor from the same logger provider rather than injected. It both
    /// extracts error context from logs and sanitizes user profile paths before they reach
    /// telemetry.
    /// </summary>
    private readonly InstallerLogParser _logParser;

    public ProductOperationExecutor(
        OrchestratorClient orchestrator,
        IProductConfigurationProvider productConfigurationProvider,
        OrchestratorCommandFactory commandFactory,
        ILoggerProvider loggerProvider,
        ITelemetryService telemetryService)
    {
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        _productConfigurationProvider = productConfigurationProvider ?? throw new ArgumentNullException(nameof(productConfigurationProvider));
        _commandFactory = commandFactory ?? throw new ArgumentNullException(nameof(commandFactory));
        // The provider is null-checked before CreateLogger is called on it, so the parser built
        // below receives the same non-null provider.
        _logger = (loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider))).CreateLogger(nameof(ProductOperationExecutor));
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _logParser = new InstallerLogParser(loggerProvider);
    }

    /// <summary>
    /// Install carries no update URL, so the command factory receives null for it.
    /// </summary>
    public async Task<bool> InstallProductAsync(
        ProductAccess productAccess,
        CancellationToken cancellationToken = default)
    {
        return await ExecuteProductOperationAsync(
            RequestAction.Install,
            productAccess,
            updateUrl: null,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The URL is not checked here; it is passed to the command factory as given and appears in the
    /// start log.
    /// </summary>
    public async Task<bool> UpdateProductAsync(
        ProductAccess productAccess,
        string updateUrl,
        CancellationToken cancellationToken = default)
    {
        return await ExecuteProductOperationAsync(
            RequestAction.Update,
            productAccess,
            updateUrl,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uninstall passes a null URL, and its start log omits the installation parameters.
    /// </summary>
    public async Task<bool> UninstallProductAsync(
        ProductAccess productAccess,
        CancellationToken cancellationToken = default)
    {
        return await ExecuteProductOperationAsync(
            RequestAction.Uninstall,
            productAccess,
            updateUrl: null,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the orchestrator process working on the entitlement (e.g. a stale or crashed operation).
    /// </summary>
    public async Task StopEntitlementProcessAsync(
        StopEntitlementRequest request,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before any logging, so a null request or an already-cancelled token
        // leaves the orchestrator untouched.
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // The entitlement name appears only in this message; the kill call below takes no argument
        // identifying the entitlement.
        _logger.LogInformation("Stopping orchestrator process for {Product}", request.EntitlementName);
        // WaitAsync stops only the wait when the token fires; it does not cancel the underlying
        // kill task, which may still complete later.
        await _orchestrator.ForceKillOrchestratorAsync()
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Everything before the try block runs unguarded. An exception from the argument check, the
    /// configuration provider, start logging or the Triggered event reaches the caller instead of
    /// becoming false.
    /// </summary>
    private async Task<bool> ExecuteProductOperationAsync(
        RequestAction action,
        ProductAccess productAccess,
        string? updateUrl = null,
        CancellationToken cancellationToken = default)
    {
        // None is rejected first, before the provider is asked for a name or parameters.
        if (productAccess == ProductAccess.None)
        {
            throw new ArgumentException("Product access cannot be None", nameof(productAccess));
        }

        var entitlementName = _productConfigurationProvider.GetEntitlementName(productAccess);

        var actionName = GetActionName(action);

        var installationParameters = _productConfigurationProvider.GetInstallationParameters(productAccess);

        LogOperationStart(
            action,
            entitlementName,
            installationParameters,
            productAccess,
            updateUrl);
        // GetTriggeredEventName throws for any action other than the three handled ones. Because
        // this call sits outside the try block, that exception propagates and no command is built.
        LogTriggeredEvent(action, entitlementName);

        try
        {
            // Command creation is inside the try block, so a factory failure is logged, recorded
            // as Unknown and returned as false.
            var command = _commandFactory.Create(
                action,
                productAccess,
                updateUrl);

            // A cancelled token surfaces as an OperationCanceledException, which the general catch
            // below handles. Cancellation therefore yields false rather than an exception.
            var result = await _orchestrator.ExecuteAsync(command, cancellationToken)
                .ConfigureAwait(false);

            // Both checks must hold. A result flagged as successful but carrying another code
            // falls through to the AlreadyInstalled check or to the failure path.
            if (result.IsSuccess && result.ResultCode == InstallerExitCode.Success)
            {
                _logger.LogInformation(
                    "{Product} {Action} completed successfully",
                    entitlementName,
                    actionName);
                LogSuccessEvent(action, entitlementName);
                return true;
            }

            // AlreadyInstalled is not an error for Install/Update
            // The product is already in the desired state, so treat as idempotent success
            if (result.ResultCode == InstallerExitCode.AlreadyInstalled &&
                (action == RequestAction.Install || action == RequestAction.Update))
            {
                // Only reached for install or update, so an uninstall that returns
                // AlreadyInstalled takes the ordinary failure path below. Here the outcome still
                // goes through log parsing and RecordOperationFailure with telemetry on, even
                // though the method returns true.
                var logPrefix = GetLogFilePrefix(productAccess);

                var logContext = TryParseInstallerLogs(
                    (int)result.ResultCode,
                    logPrefix,
                    productAccess);

                // This exception is never thrown; it exists only to carry the message into the
                // failure record and telemetry.
                var alreadyInstalledException = new InvalidOperationException(
                    $"{entitlementName} {actionName} returned AlreadyInstalled: {result.ErrorMessage}");

                // The null-conditional check covers both a null context from a failed parse and a
                // context with nothing extracted.
                if (logContext?.HasContext == true)
                {
                    _logger.LogDebug(
                        "Parsed installer log context for AlreadyInstalled (0x{ExitCode:X}):\n{LogContext}",
                        (int)result.ResultCode,
                        logContext.ToSentryExtraData());
                }

                RecordOperationFailure(
                    action,
                    installationParameters,
                    entitlementName,
                    result.ResultCode,
                    alreadyInstalledException,
                    logContext,
                    operationDetails: result.Details,
                    failureClass: result.FailureClass,
                    rawExitCode: result.RawExitCode);

                return true; // Treat as success since product is in desired state
            }

            // This is the first error entry; RecordOperationFailure writes a second, more general
            // one for the same failure.
            _logger.LogError(
                "{Product} {Action} failed with exit code {ExitCode}: {ErrorMessage}",
                entitlementName,
                actionName,
                (int)result.ResultCode,
                result.ErrorMessage);

            var logFilePrefix = GetLogFilePrefix(productAccess);

            var parsedLogContext = TryParseInstallerLogs(
                (int)result.ResultCode,
                logFilePrefix,
                productAccess);

            var failureException = new InvalidOperationException(
                $"{entitlementName} {actionName} failed: {result.ErrorMessage}");

            if (parsedLogContext?.HasContext == true)
            {
                _logger.LogDebug(
                    "Parsed installer log context for error 0x{ExitCode:X}:\n{LogContext}",
                    (int)result.ResultCode,
                    parsedLogContext.ToSentryExtraData());
            }

            // Determine if this is a security block (antivirus) that should be reported to remote telemetry
            var isSecurityBlock = result.ResultCode == InstallerExitCode.BlockedByAntivirus;
            // For antivirus blocks, telemetry is turned off; RecordOperationFailure still writes
            // its local error log and then returns early.
            var shouldReportToTelemetry = !isSecurityBlock;

            RecordOperationFailure(
                action,
                installationParameters,
                entitlementName,
                result.ResultCode,
                failureException,
                parsedLogContext,
                operationDetails: result.Details,
                failureClass: result.FailureClass,
                reportToTelemetry: shouldReportToTelemetry,
                rawExitCode: result.RawExitCode);

            return false;
        }
        catch (TimeoutException ex)
        {
            // A timeout is recorded under InstallationTimeout, whatever code the orchestrator
            // might have produced. No log context is gathered here.
            _logger.LogError(ex, "{Product} {Action} timed out", entitlementName, actionName);
            RecordOperationFailure(action, installationParameters, entitlementName, InstallerExitCode.InstallationTimeout, ex, null);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during {Product} {Action}", entitlementName, actionName);
            // Every other exception is recorded as Unknown with no log context, so the actual
            // error lives only in the exception itself.
            RecordOperationFailure(action, installationParameters, entitlementName, InstallerExitCode.Unknown, ex, null);
            return false;
        }
    }

    /// <summary>
    /// Attempts to parse installer logs to extract context around error codes.
    /// </summary>
    private InstallerLogContext? TryParseInstallerLogs(
        int exitCode,
        string logFilePrefix,
        ProductAccess productAccess)
    {
        // Stays null when the parser returns null or throws, so callers must treat a null result
        // as "no context".
        InstallerLogContext? logContext = null;

        try
        {
            // For any product other than WebProtection, the directory is null and is passed to the
            // parser as is; any exception that follows is caught below and logged as a warning.
            var logDirectory = GetLogDirectory(productAccess);
            logContext = _logParser.ParseLogsForError(exitCode, logFilePrefix, logDirectory);

            if (logContext?.HasContext == true)
            {
                _logger.LogDebug(
                    "Extracted installer log context for error {ExitCode} from logs with prefix '{Prefix}': BundleLog={HasBundle}, MsiLog={HasMsi}",
                    exitCode,
                    logFilePrefix,
                    !string.IsNullOrEmpty(logContext.BundleLogContext),
                    !string.IsNullOrEmpty(logContext.MsiLogContext));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse installer logs for error context");
        }

        return logContext;
    }

    /// <summary>
    /// Actions outside the three named arms fall back to their enum name in lower case.
    /// </summary>
    private string GetActionName(RequestAction action) => action switch
    {
        RequestAction.Install => "installation",
        RequestAction.Update => "update",
        RequestAction.Uninstall => "uninstall",
        _ => action.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// None maps to the same prefix as the default arm, so only WebProtection selects the other
    /// prefix.
    /// </summary>
    private string GetLogFilePrefix(ProductAccess productAccess) => productAccess switch
    {
        ProductAccess.WebProtection => ThreatProtectionLogPrefix,
        ProductAccess.None => CyviNorLogPrefix,
        _ => CyviNorLogPrefix
    };

    /// <summary>
    /// Only WebProtection gets a real directory: the system temp path joined with the application
    /// name, for example a temp path of "C:\Temp\" yields "C:\Temp\" plus that name.
    /// </summary>
    private string GetLogDirectory(ProductAccess productAccess)
    {
        // Threat Protection installer logs go to %TEMP%\{ApplicationName}
        return productAccess switch
        {
            ProductAccess.WebProtection => Path.Combine(Path.GetTempPath(), Common.Helpers.ApplicationHelper.ApplicationName),
            _ => null!
        };
    }

    /// <summary>
    /// The cache path and installation mode are read for every action, and the download URL only
    /// for install. An action outside the three branches still triggers those provider calls but
    /// logs nothing.
    /// </summary>
    private void LogOperationStart(
        RequestAction action,
        string entitlementName,
        Dictionary<string, string> installationParameters,
        ProductAccess productAccess,
        string? updateUrl)
    {
        var sourceCachePath = _productConfigurationProvider.GetSourceApplicationCachePath(productAccess);
        var installationMode = _productConfigurationProvider.GetInstallationMode(productAccess);

        if (action == RequestAction.Install)
        {
            var downloadUrl = _productConfigurationProvider.GetDownloadUrl(productAccess);
            _logger.LogInformation(
                "Initiating {Product} installation - URL: {Url}, Mode: {Mode}, SourceCachePath: {SourceCachePath}, Parameters: [{Parameters}]",
                entitlementName,
                downloadUrl,
                installationMode,
                sourceCachePath,
                string.Join(", ", installationParameters.Select(p => $"{p.Key}={p.Value}")));
        }
        else if (action == RequestAction.Update)
        {
            // Update logs the URL supplied by the caller, not one from the configuration provider.
            _logger.LogInformation(
                "Updating {Product} - URL: {Url}, Mode: {Mode}, SourceCachePath: {SourceCachePath}, Parameters: [{Parameters}]",
                entitlementName,
                updateUrl,
                installationMode,
                sourceCachePath,
                string.Join(", ", installationParameters.Select(p => $"{p.Key}={p.Value}")));
        }
        else if (action == RequestAction.Uninstall)
        {
            _logger.LogInformation(
                "Uninstalling {Product} - Mode: {Mode}, SourceCachePath: {SourceCachePath}",
                entitlementName,
                installationMode,
                sourceCachePath);
        }
    }

    /// <summary>
    /// Unlike GetActionName, this has no fallback, so an unknown action throws instead of producing
    /// a name.
    /// </summary>
    private string GetTriggeredEventName(RequestAction action) => action switch
    {
        RequestAction.Install => "ManagedProduct Install Triggered",
        RequestAction.Update => "ManagedProduct Update Triggered",
        RequestAction.Uninstall => "ManagedProduct Uninstall Triggered",
        _ => throw new ArgumentException($"Unsupported action: {action}", nameof(action))
    };

    /// <summary>
    /// Only reached after a successful run, inside the try block, so a throw here would be caught
    /// and recorded as an Unknown failure.
    /// </summary>
    private string GetSuccessEventName(RequestAction action) => action switch
    {
        RequestAction.Install => "ManagedProduct Install Succeeded",
        RequestAction.Update => "ManagedProduct Update Succeeded",
        RequestAction.Uninstall => "ManagedProduct Uninstall Succeeded",
        _ => throw new ArgumentException($"Unsupported action: {action}", nameof(action))
    };

    /// <summary>
    /// The breadcrumb is added before the event is recorded, so it sits in the telemetry trail
    /// ahead of any later failure report.
    /// </summary>
    private void LogTriggeredEvent(RequestAction action, string entitlementName)
    {
        var eventName = GetTriggeredEventName(action);
        var actionName = GetActionName(action);

        _telemetryService.AddBreadcrumbs(
            $"Starting {entitlementName} {actionName}",
            TelemetryLevel.Info);

        // The same four tags are used for the start, success and failure records; only
        // managed_product_phase differs ("Started", "Succeeded", "Failed").
        _telemetryService.RecordEvent(
            eventName,
            tagProperties: new List<KeyValuePair<string, string>>
            {
                new("is_managed_product_operation", "true"),
                new("managed_product_action", action.ToString()),
                new("managed_product_phase", "Started"),
                new("product_entitlement", entitlementName)
            },
            telemetryLevel: TelemetryLevel.Info);
    }

    private void LogSuccessEvent(RequestAction action, string entitlementName)
    {
        var eventName = GetSuccessEventName(action);
        var actionName = GetActionName(action);

        _telemetryService.AddBreadcrumbs(
            $"{entitlementName} {actionName} successfully",
            TelemetryLevel.Info);

        _telemetryService.RecordEvent(
            eventName,
            tagProperties: new List<KeyValuePair<string, string>>
            {
                new("is_managed_product_operation", "true"),
                new("managed_product_action", action.ToString()),
                new("managed_product_phase", "Succeeded"),
                new("product_entitlement", entitlementName)
            },
            telemetryLevel: TelemetryLevel.Info);
    }

    /// <summary>
    /// Every call writes a local error log, and the telemetry exception is sent only when
    /// reportToTelemetry is true. The optional arguments only add tags or extra data when present,
    /// so the timeout and catch-all paths send just the exit code fields.
    /// </summary>
    private void RecordOperationFailure(
        RequestAction action,
        Dictionary<string, string> installationParameters,
        string entitlementName,
        InstallerExitCode exitCode,
        Exception? exception,
        InstallerLogContext? logContext,
        string? operationDetails = null,
        string? failureClass = null,
        bool reportToTelemetry = true,
        int? rawExitCode = null)
    {
        var actionName = GetActionName(action);

        _logger.LogError(
            exception,
            "Failed to {Action} {Product}",
            actionName,
            entitlementName);

        if (!reportToTelemetry)
        {
            return;
        }

        var tags = new List<KeyValuePair<string, string>>
        {
            new("is_managed_product_operation", "true"),
            new("managed_product_action", action.ToString()),
            new("managed_product_phase", "Failed"),
            new("product_entitlement", entitlementName)
        };

        // Add security block reason for download policy violations, untrusted signatures and antivirus blocks
        var securityBlockReason = exitCode switch
        {
            InstallerExitCode.BlockedByDownloadPolicy => "download_policy_violation",
            InstallerExitCode.BlockedByUntrustedSignature => "untrusted_installer_signature",
            InstallerExitCode.BlockedByAntivirus => "antivirus_blocked",
            _ => null
        };

        // Only the three security block codes add this tag; any other exit code leaves it out.
        if (securityBlockReason != null)
        {
            tags.Add(new("security_block_reason", securityBlockReason));
        }

        // Empty or whitespace-only failure classes are skipped, as are operation details further
        // down.
        if (!string.IsNullOrWhiteSpace(failureClass))
        {
            tags.Add(new("download_failure_class", failureClass));
        }

        // The same code is sent three ways. For example, a code whose value is 255 gives exit_code
        // 255, exit_code_hex "0xFF", and its enum member name; an undefined value gives its number
        // as the name.
        var extraData = new List<KeyValuePair<string, object>>
        {
            new("exit_code", (int)exitCode),
            new("exit_code_hex", $"0x{(int)exitCode:X}"),
            new("exit_code_name", exitCode.ToString())
        };

        if (rawExitCode.HasValue)
        {
            // The raw code is padded to eight hex digits, so 255 becomes "0x000000FF", and a
            // negative value shows its two's-complement bits, for example -1 becomes "0xFFFFFFFF".
            extraData.Add(new("raw_exit_code", $"0x{rawExitCode.Value:X8}"));
        }

        // Add installer log context if available
        if (logContext?.HasContext == true)
        {
            extraData.Add(new("installer_log_context", logContext.ToSentryExtraData()));
        }

        // Add installation directories with user profile path sanitization
        if (action == RequestAction.Install || action == RequestAction.Update)
        {
            // Directories are added only for install and update, and only when these keys exist in
            // the parameters; each value is passed through the parser's user-profile sanitizer
            // first.
            if (installationParameters.TryGetValue("INSTALLDIR", out var installDirValue))
            {
                extraData.Add(new("install_directory",
                    _logParser.SanitizeUserProfilePath(installDirValue)));
            }

            if (installationParameters.TryGetValue("CACHEDIR", out var cacheDirValue))
            {
                extraData.Add(new("cache_directory",
                    _logParser.SanitizeUserProfilePath(cacheDirValue)));
            }
        }

        // Add download operation details for troubleshooting
        if (!string.IsNullOrWhiteSpace(operationDetails))
        {
            extraData.Add(new("download_diagnostics", operationDetails));
        }

        // Every call in this class passes a non-null exception, so the fallback is only used if a
        // caller passes null.
        _telemetryService.RecordException(
            exception ?? new InvalidOperationException($"Failed to {actionName} {entitlementName}"),
            tagProperties: tags,
            extraProperties: extraData);
    }
}
