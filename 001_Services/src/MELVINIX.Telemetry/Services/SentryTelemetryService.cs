using DeviceId;
using MELVINIX.Telemetry.Common.HttpHandler;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Helper;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.Telemetry.Models;
using Microsoft.Extensions.Logging;
using Sentry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MELVINIX.Telemetry.Services
{
    internal class SentryTelemetryService : IInternalTelemetryService
    {
        private const int MaxTagValueLength = 196;

        private readonly ILogger _logger;
        private readonly TelemetryConfiguration _sentryTelemetryConfiguration;
        private bool _networkStackRefreshSubscribed;
        private volatile SentryRemoteConfiguration? _remoteConfig;
        private string _appVersionPrefix = string.Empty;
        private SentryEventFilter _eventFilter = null!;

        public SentryTelemetryService(TelemetryConfiguration sentryTelemetryConfiguration, ILoggerProvider? loggerProvider = null)
        {
            _logger = loggerProvider?.CreateLogger(@"TelemetryService");
            _sentryTelemetryConfiguration = sentryTelemetryConfiguration;
        }

        public void Initialize()
        {
            Validate();
            _remoteConfig = _sentryTelemetryConfiguration.RemoteConfig;
            _appVersionPrefix = AssemblyUtility.GetVersionPrefix();
            _eventFilter = new SentryEventFilter(_appVersionPrefix);

            try
            {
                if (SentrySdk.IsEnabled == false)
                {
                    SentrySdk.Init(p =>
                    {
                        p.IsEnvironmentUser = false;
                        // To ensure fewer network calls we have used default config url at Value.TelemetryConnectionString 
                        // Incase there is issue with the tag processing, Remote Config provides a way to change this via remote url.
                        // It is limited to Dsn and Tag override as of now.
                        p.Dsn = _remoteConfig?.Dsn ?? _sentryTelemetryConfiguration.TelemetryConnectionString;
                        p.Debug = _sentryTelemetryConfiguration.IsDebugMode;
                        p.TracesSampleRate = _remoteConfig?.TracesSampleRate ?? 1.0;
                        p.IsGlobalModeEnabled = true;
                        p.Release = _sentryTelemetryConfiguration.GetRelease();
                        p.Environment = _sentryTelemetryConfiguration.IsDebugMode ? "development" : "production";
                        p.CacheDirectoryPath = _sentryTelemetryConfiguration.EventCacheDirectoryPath;
                        p.MaxCacheItems = _remoteConfig?.MaxCacheItems ?? _sentryTelemetryConfiguration.MaxCacheItems;
                        p.InitCacheFlushTimeout = _remoteConfig?.CacheFlushTimeoutSeconds is > 0 ? TimeSpan.FromSeconds(_remoteConfig.CacheFlushTimeoutSeconds.Value) : _sentryTelemetryConfiguration.CacheFlushTimeout;
                        p.SendDefaultPii = _sentryTelemetryConfiguration.SendPII;
                        p.AutoSessionTracking = _sentryTelemetryConfiguration.TrackSession;
                        if (!string.IsNullOrEmpty(_sentryTelemetryConfiguration.CustomUserAgent))
                        {
                            p.CreateHttpMessageHandler = () =>
                            {
                                var httpClientHandler = new HttpClientHandler();
                                return new CustomUserAgentHttpMessageHandler(httpClientHandler, _sentryTelemetryConfiguration.CustomUserAgent);
                            };
                        }

                        // Disable Task.Exception events.
                        p.DisableUnobservedTaskExceptionCapture();

                        p.SetBeforeSend((sentryEvent, hint) =>
                        {
                            if (IsBlockedByRemoteConfig(sentryEvent))
                                return null;

                            // This value is usually overridden from the client application.
                            // Reset it to the configured release so the client application's version reporting does not interfere.
                            sentryEvent.Release = _sentryTelemetryConfiguration.GetRelease();

                            // This value is usually overridden by the OS.
                            // Since this is not required, making it null to avoid irrelevant data captured
                            if (sentryEvent.ServerName != null)
                            {
                                sentryEvent.ServerName = null;
                            }

                            // To avoid unnecessary unique error grouping, we clear the device name.
                            if (sentryEvent.Contexts.Device != null)
                            {
                                sentryEvent.Contexts.Device.Name = null;
                            }

                            // Clear default user
                            if (sentryEvent.User != null)
                            {
                                sentryEvent.User.Email = null;
                                sentryEvent.User.Username = null;
                            }

                            foreach (var tag in _sentryTelemetryConfiguration.GetDynamicTags())
                            {
                                sentryEvent.SetTag(tag.Key, tag.Value);
                            }

                            return sentryEvent;
                        });
                    });

                    ConfigureUserContext();
                    _logger?.LogInformation(@"Telemetry service initialized successfully.");
                }
                else
                {
                    _logger?.LogInformation(@"Skipping telemetry initialization as it's already enabled.");
                }
            }
            catch (Exception e)
            {
                _logger?.LogError(e, @"Error while initializing telemetry.");
            }
        }

        public void ClearUserContext()
        {
            SentrySdk.ConfigureScope(scope => scope.User = new SentryUser());
        }

        public void RecordException(Exception ex, IEnumerable<KeyValuePair<string, string>>? tagProperties = null, IEnumerable<KeyValuePair<string, object?>>? extraProperties = null)
        {
            // Skip execution if crash mode is disabled in the telemetry configuration
            if (_sentryTelemetryConfiguration.IsCrashModeEnabled == false)
                return;

            // Log a warning and exit early if the provided exception is null
            if (ex == null)
            {
                _logger?.LogWarning(@"Telemetry exception cannot be null.");
                return;
            }

            try
            {
                // Ensure telemetry is initialized before proceeding
                EnsureInitialized();

                // Capture the exception and send it to Sentry with additional scope settings
                var sentryId = SentrySdk.CaptureException(ex, scope =>
                {
                    // Validate and apply user-provided scope settings (tags and extra data)
                    ValidateAndApplyScopeSettings(scope, tagProperties, extraProperties);

                    // Check if recording the security context is enabled in the telemetry configuration
                    if (_sentryTelemetryConfiguration.RecordSecurityContextInCaseOfExceptions == true)
                    {
                        // Retrieve security context information and add it as extra data
                        var securityContext = GetSecurityContext();
                        foreach (var record in securityContext)
                        {
                            scope.SetExtra(record.Key, record.Value);
                        }
                    }
                });

                // Log information about the result of event delivery
                if (sentryId == SentryId.Empty)
                {
                    _logger?.LogWarning(@"Failed to capture exception to Sentry: SentryId is empty. Exception: {ExceptionType} - {ExceptionMessage}", ex.GetType().Name, ex.Message);
                }
                else
                {
                    _logger?.LogDebug(@"Exception captured to Sentry with ID: {SentryId}", sentryId);
                }
            }
            catch (Exception e)
            {
                // Log any errors that occur while attempting to capture the exception
                _logger?.LogError(e, @"An error occurred while attempting to record an exception for telemetry.");
            }
        }

        public void RecordMessage(string message, IEnumerable<KeyValuePair<string, string>>? tagProperties = null, IEnumerable<KeyValuePair<string, object?>>? extraProperties = null, TelemetryLevel telemetryLevel = TelemetryLevel.Info, IReadOnlyList<string>? fingerprint = null)
        {
            // Skip execution if analytics mode is disabled in the telemetry configuration
            if (_sentryTelemetryConfiguration.IsAnalyticsModeEnabled == false)
                return;

            // Log a warning and exit early if the provided message is null or empty
            if (string.IsNullOrWhiteSpace(message))
            {
                _logger?.LogWarning(@"Telemetry message cannot be null or empty.");
                return;
            }

            try
            {
                // Ensure telemetry is initialized before proceeding
                EnsureInitialized();

                // Capture the message and send it to Sentry with additional scope settings
                SentrySdk.CaptureMessage(message, scope =>
                {
                    // Validate and apply user-provided scope settings (tags and extra data)
                    ValidateAndApplyScopeSettings(scope, tagProperties, extraProperties);

                    // Set the telemetry level for the scope
                    scope.Level = telemetryLevel.ToSentryLevel();

                    // Set the custom fingerprint if provided
                    if (fingerprint != null && fingerprint.Count > 0)
                    {
                        scope.Fingerprint = fingerprint;
                    }
                });
            }
            catch (Exception ex)
            {
                // Log any errors that occur while attempting to capture the message
                _logger?.LogError(ex, @"An error occurred while attempting to record a message for telemetry.");
            }
        }

        public void RecordEvent(string eventName, IEnumerable<KeyValuePair<string, string>>? tagProperties = null, IEnumerable<KeyValuePair<string, object?>>? extraProperties = null, TelemetryLevel telemetryLevel = TelemetryLevel.Info)
        {
            // Skip execution if analytics mode is disabled in the telemetry configuration
            if (_sentryTelemetryConfiguration.IsAnalyticsModeEnabled == false)
                return;

            // Log a warning and exit early if the provided eventName is null or empty
            if (string.IsNullOrWhiteSpace(eventName))
            {
                _logger?.LogWarning(@"Telemetry event name cannot be null or empty.");
                return;
            }

            try
            {
                // Ensure telemetry is initialized before proceeding
                EnsureInitialized();

                // Create a custom Sentry event with the provided name as the message and set the level based on the telemetry level.
                var sentryEvent = new SentryEvent
                {
                    Message = new SentryMessage
                    {
                        Message = eventName
                    },
                    Level = telemetryLevel.ToSentryLevel()
                };

                // Capture the event and send it to Sentry with additional scope settings
                SentrySdk.CaptureEvent(sentryEvent, scope =>
                {
                    // Validate and apply user-provided scope settings (tags and extra data)
                    ValidateAndApplyScopeSettings(scope, tagProperties, extraProperties);
                });
            }
            catch (Exception ex)
            {
                // Log any errors that occur while attempting to capture the event
                _logger?.LogError(ex, @"An error occurred while attempting to record an event for telemetry.");
            }
        }

        public void RecordMetric(string name, double value, IDictionary<string, string>? tagProperties = null)
        {
            try
            {
                // Skip execution if analytics mode is disabled in the telemetry configuration
                if (_sentryTelemetryConfiguration.IsAnalyticsModeEnabled == false)
                    return;

                // Ensure telemetry is initialized before proceeding
                EnsureInitialized();
                SentrySdk.Metrics.EmitCounter(name, value, tagProperties?.Select(t => new KeyValuePair<string, object>(t.Key, t.Value)), null);
            }
            catch (Exception ex)
            {
                // Log any errors that occur while attempting to record the metric
                _logger?.LogError(ex, @"An error occurred while attempting to record metrics for telemetry.");
            }
        }

        public void AddBreadcrumbs(string message, TelemetryLevel telemetryLevel = TelemetryLevel.Info)
        {
            try
            {
                // Skip execution if analytics mode is disabled in the telemetry configuration
                if (_sentryTelemetryConfiguration.IsAnalyticsModeEnabled == false)
                    return;

                // Ensure telemetry is initialized before proceeding
                EnsureInitialized();

                // Set the telemetry level for the breadcrumbs
                var level = telemetryLevel.ToSentryBreadCrumbLevel();

                // Add breadcrumbs without additional data
                SentrySdk.AddBreadcrumb(message, null, null, null, level);
            }
            catch (Exception ex)
            {
                // Log any errors that occur while attempting to capture the breadcrumbs
                _logger?.LogError(ex, @"An error occurred while attempting to record breadcrumbs for telemetry.");
            }
        }

        public void RecordMeasurements(string name, double value, TelemetryMeasurementUnit measurementUnit, IEnumerable<KeyValuePair<string, string>>? tagProperties = null, IEnumerable<KeyValuePair<string, object?>>? extraProperties = null, string operation = @"performance")
        {
            try
            {
                // Skip execution if analytics mode is disabled in the telemetry configuration
                if (_sentryTelemetryConfiguration.IsAnalyticsModeEnabled == false)
                    return;

                // Ensure telemetry is initialized before proceeding
                EnsureInitialized();

                // Convert the telemetry measurement value to the sentry measurement unit
                var sentryMeasurementUnit = measurementUnit.ToSentryMeasurementUnit();

                var currentTransaction = SentrySdk.GetSpan()?.GetTransaction();
                if (currentTransaction != null)
                {
                    // If a transaction was found, add the measurement to it.
                    currentTransaction.SetMeasurement(name, value, sentryMeasurementUnit);
                    ValidateAndApplyTransactionSettings(currentTransaction, tagProperties, extraProperties);
                }
                else
                {
                    // If there's no transaction operation, create a standalone transaction and call the Finish method
                    var transaction = SentrySdk.StartTransaction("measurement." + name, operation);
                    try
                    {
                        transaction.SetMeasurement(name, value, sentryMeasurementUnit);
                        ValidateAndApplyTransactionSettings(transaction, tagProperties, extraProperties);
                    }
                    finally
                    {
                        transaction.Finish();
                    }
                }
            }
            catch (Exception ex)
            {
                // Log any errors that occur while attempting to record a measurement
                _logger?.LogError(ex, @"An error occurred while attempting to record measurements for telemetry.");
            }
        }

        public void RecordMultipleMeasurements(string transactionName, IDictionary<string, double> measurements, TelemetryMeasurementUnit measurementUnit, IEnumerable<KeyValuePair<string, string>>? tagProperties = null, IEnumerable<KeyValuePair<string, object?>>? extraProperties = null, string operation = @"performance")
        {
            try
            {
                // Skip execution if analytics mode is disabled in the telemetry configuration
                if (_sentryTelemetryConfiguration.IsAnalyticsModeEnabled == false)
                    return;

                // Ensure telemetry is initialized before proceeding
                EnsureInitialized();

                // Convert the telemetry measurement value to the sentry measurement unit
                var sentryMeasurementUnit = measurementUnit.ToSentryMeasurementUnit();

                // Always start a new transaction and finish it once done
                var transaction = SentrySdk.StartTransaction(transactionName, operation);
                try
                {
                    foreach (var measurement in measurements)
                    {
                        if (measurementUnit == TelemetryMeasurementUnit.None)
                            transaction.SetMeasurement(measurement.Key, measurement.Value);
                        else
                            transaction.SetMeasurement(measurement.Key, measurement.Value, sentryMeasurementUnit);
                    }
                    ValidateAndApplyTransactionSettings(transaction, tagProperties, extraProperties);
                }
                finally
                {
                    transaction.Finish();
                }
            }
            catch (Exception ex)
            {
                // Log any errors that occur while attempting to record a measurement
                _logger?.LogError(ex, @"An error occurred while attempting to record multiple measurements for telemetry.");
            }
        }

        public void Shutdown()
        {
            try
            {
                ClearUserContext();
                SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
                SentrySdk.Close();
            }
            catch (Exception ex)
            {
                // Log any errors that occur while attempting to shut down telemetry
                _logger?.LogError(ex, @"An error occurred while attempting to shut down telemetry.");
            }
        }

        private bool IsBlockedByRemoteConfig(SentryEvent sentryEvent)
        {
            return _eventFilter.IsBlocked(sentryEvent, _remoteConfig);
        }

        private void Validate()
        {
            if (string.IsNullOrEmpty(_sentryTelemetryConfiguration.TelemetryConnectionString))
                throw new InvalidOperationException(@"The connection string is missing. Please ensure the correct telemetry configuration settings are provided.");

            if (string.IsNullOrEmpty(_sentryTelemetryConfiguration.ApplicationName))
                throw new InvalidOperationException(@"The application name is missing. Please ensure the correct telemetry configuration settings are provided.");

            if (string.IsNullOrEmpty(_sentryTelemetryConfiguration.EventCacheDirectoryPath))
                throw new InvalidOperationException(@"The event cache directory is missing. Please ensure the correct telemetry configuration settings are provided.");
        }

        private void ConfigureUserContext()
        {
            // Fetch the device ID once upfront, outside the scope callback.
            var deviceId = GetDeviceId();

            // Initialize the user with the device ID
            SentrySdk.ConfigureScope(scope =>
            {
                scope.User = new SentryUser { Id = deviceId };

                // Tag the record source and system details
                scope.SetTag(@"record_source", @"client-app");
                scope.SetTag(@"app_version", AssemblyUtility.GetAssemblyVersion());
                scope.SetTag(@"cpu_architecture", SystemUtility.GetCpuArchitecture());
                scope.SetTag(@"network_stack", SystemUtility.GetNetworkStack());
                scope.SetTag(@"processor_count", Environment.ProcessorCount.ToString());
                scope.SetTag(@"machine_model", SystemUtility.GetFullModelInfo());
                scope.SetTag(@"is_virtual_machine", SystemUtility.IsVirtualMachine().ToString());
                scope.SetTag(@"os.detail", SystemUtility.GetOperatingFullName());
                scope.SetTag(@"domain_joined", SystemUtility.IsDomainJoined().ToString());
                scope.SetTag(@"user_account_type", SystemUtility.GetUserAccountType());
                scope.SetTag(@"user_profile_type", SystemUtility.GetUserProfileType());
            });

            SubscribeNetworkStackRefresh();
        }

        // Networks (notably Zscaler) install a token-based TLS-inspection cert only after
        // the first HttpClient is built, so GetNetworkStack() may initially read "DIRECT".
        // Re-evaluate on network address changes so the scope tag reflects the interception
        // context the app actually operates in. Subscribed at most once per service instance.
        private void SubscribeNetworkStackRefresh()
        {
            if (_networkStackRefreshSubscribed)
                return;
            try
            {
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                _networkStackRefreshSubscribed = true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, @"Could not subscribe to network address changes for the network_stack tag.");
            }
        }

        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            try
            {
                SentrySdk.ConfigureScope(scope => scope.SetTag(@"network_stack", SystemUtility.GetNetworkStack()));
            }
            catch
            {
                // Swallow — tag refresh is best-effort and must never crash the host process.
            }
        }

        private void EnsureInitialized()
        {
            if (SentrySdk.IsEnabled == false)
            {
                _logger?.LogInformation(@"Telemetry service not initialized. Starting initialization process.");
                Initialize();
            }
        }

        private void ValidateAndApplyScopeSettings(Scope scope, IEnumerable<KeyValuePair<string, string>>? tagProperties, IEnumerable<KeyValuePair<string, object?>>? extraProperties)
        {
            // Validate and set tags
            if (tagProperties != null)
            {
                foreach (var tag in tagProperties)
                {
                    if (IsValidTagKey(tag.Key))
                    {
                        var cleanValue = SanitizeTagValue(tag.Value);
                        if (cleanValue == null)
                        {
                            _logger?.LogWarning(@"Invalid tag value for key: {Key}. Value is null or contains newline characters.", tag.Key);
                            continue;
                        }
                        scope.SetTag(tag.Key, cleanValue);
                    }
                    else
                    {
                        _logger?.LogWarning(@"Invalid tag key: {Key}. It must be a maximum of 32 characters and contain only letters, numbers, underscores, periods, colons, and dashes.", tag.Key);
                    }
                }
            }

            // Set extras
            if (extraProperties != null)
            {
                scope.SetExtras(extraProperties);
            }
        }

        private void ValidateAndApplyTransactionSettings(ITransactionTracer transaction, IEnumerable<KeyValuePair<string, string>>? tagProperties, IEnumerable<KeyValuePair<string, object?>>? extraProperties)
        {
            // Validate and set tags
            if (tagProperties != null)
            {
                foreach (var tag in tagProperties)
                {
                    if (IsValidTagKey(tag.Key))
                    {
                        var cleanValue = SanitizeTagValue(tag.Value);
                        if (cleanValue == null)
                        {
                            _logger?.LogWarning(@"Invalid tag value for key {Key}. Value is null or contains newline characters.", tag.Key);
                            continue;
                        }
                        transaction.SetTag(tag.Key, cleanValue);
                    }
                    else
                    {
                        _logger?.LogWarning(@"Invalid tag key: {Key}. It must be a maximum of 32 characters and contain only letters, numbers, underscores, periods, colons, and dashes.", tag.Key);
                    }
                }
            }

            // Set extras
            if (extraProperties != null)
            {
                transaction.SetExtras(extraProperties);
            }
        }

        private bool IsValidTagKey(string key)
        {
            // Enforces Sentry's tag key constraints.
            return key.Length <= 32 && Regex.IsMatch(key, @"^[a-zA-Z0-9_.:-]+$");
        }

        // Sentry rejects tag values that contain newlines or exceed 200 characters server-side,
        // which loses the event at ingestion. Returns null for values that cannot be sanitized
        // (null input, or contains \n) so the caller can drop the tag rather than send
        // an invalid value.
        private static string? SanitizeTagValue(string? value)
        {
            if (value == null || value.Contains('\n'))
                return null;

            return value.Length > MaxTagValueLength ? value.Substring(0, MaxTagValueLength) : value;
        }

        private static Dictionary<string, string?> GetSecurityContext()
        {
            return new Dictionary<string, string?>
            {
                { "antivirus_info", SystemUtility.GetAntivirusInfo() },
                { "firewall_info", SystemUtility.GetFirewallInfo() },
                { "antispyware_info", SystemUtility.GetAntiSpywareProductInfo() }
            };
        }

        private string GetDeviceId()
        {
            // Any failure while building the device ID results in an empty ID.
            try
            {
                return System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription
                    .StartsWith(@".NET Framework", StringComparison.OrdinalIgnoreCase)
                    ? CreateDeviceIdUsingLegacy()
                    : CreateDeviceId();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Exception when fetching deviceId.");
            }

            return string.Empty;
        }

        private string CreateDeviceIdUsingLegacy()
        {
            var builder = new DeviceId.DeviceIdBuilder()
                .AddMachineName();
            new DeviceId.WindowsDeviceIdBuilder(builder)
                .AddMotherboardSerialNumber()
                .AddSystemDriveSerialNumber()
                .AddSystemUuid();

            // Hash the components with SHA256 and encode them as hex.
            var defaultFormatter =
                new DeviceId.Formatters.HashDeviceIdFormatter(SHA256.Create,
                    new DeviceId.Encoders.HexByteArrayEncoder());
            builder.UseFormatter(defaultFormatter);
            return builder.ToString();
        }

        private string CreateDeviceId()
        {
            var deviceIdBuilder = new DeviceId.DeviceIdBuilder()
                .AddMachineName()
                .UseFormatter(new DeviceId.Formatters.HashDeviceIdFormatter(
                    () => SHA256.Create(),
                    new DeviceId.Encoders.HexByteArrayEncoder()));

            new DeviceId.WindowsDeviceIdBuilder(deviceIdBuilder)
                .AddMotherboardSerialNumber()
                .AddSystemDriveSerialNumber()
                .AddSystemUuid();

            return deviceIdBuilder.ToString();
        }

    }
}
