using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MELVINIX.Common.Helpers;
using MELVINIX.Telemetry;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Helper;
using MELVINIX.Telemetry.Models;
using CyviNor.Services;
using System;
using System.Windows.Forms;

namespace MELVINIX.Core.Model;

/// <summary>
/// The analytics and crash flags read live settings on each access, so toggling them takes effect
/// without rebuilding this object.
/// </summary>
public class SentryTelemetryConfiguration : TelemetryConfiguration
{
    private readonly AppSettingsManager _appSettingsManager;

    public override bool RecordSecurityContextInCaseOfExceptions { get; } = true;

    public SentryTelemetryConfiguration(AppSettingsManager appSettingsManager, string telemetryDsn)
    {
        _appSettingsManager = appSettingsManager;
        TelemetryConnectionString = telemetryDsn;
    }

    /// <summary>
    /// Sets a callback function to provide the Threat Protection version at exception time.
    /// This is invoked in GetDynamicTags() to get the current TP version so that it reflects
    /// any dynamic updates between app initialization and exception reporting.
    /// </summary>
    public Func<string> ThreatProtectionVersionProvider { get; set; }

    /// <summary>
    /// Sets a callback function to provide the user's entitlement (subscription) tags at exception time.
    /// This is invoked in GetDynamicTags() to get the current entitlement tags so that they reflect
    /// any dynamic updates between app initialization and exception reporting.
    /// </summary>
    public Func<IDictionary<string, string>> EntitlementTagsProvider { get; set; }

    /// <summary>
    /// Sets a callback that returns a flat array of installed antivirus / EDR product names at call
    /// time. Used by GetDynamicTags() to attach detected_antivirus_category /
    /// detected_antivirus_products.
    /// </summary>
    public Func<string[]> InstalledAntivirusProvider { get; set; }

    /// <summary>
    /// Sets a callback that returns the current user's dedicated IP seat count at call time, or
    /// null when not applicable. Used by GetDynamicTags() to attach has_dedicated_ip /
    /// dedicated_ip_count, which are emitted only when the callback returns a non-null value.
    /// </summary>
    public Func<int?> DedicatedIpCountProvider { get; set; }

    public override bool IsAnalyticsModeEnabled => _appSettingsManager.Settings.IsAnalyticsEnabled;

    public override bool IsCrashModeEnabled => _appSettingsManager.Settings.IsCrashReportEnabled;

    public override SentryRemoteConfiguration RemoteConfig { get; set; }

    /// <summary>
    /// Evaluated on every access, not cached.
    /// </summary>
    public override bool? IsRunningInAdminMode => AppBase.IsElevated();

    public override string TelemetryConnectionString { get; }

    public override string ApplicationName => AppBase.GetApplicationName();

    public override string EventCacheDirectoryPath => AppBase.LogFilesFolder;

    public override bool IsDebugMode => AppBase.IsDebug();

    public override bool SendPII => true;

    public override bool TrackSession => true;

    /// <summary>
    /// Built fresh on each call so values reflect state at report time. Provider tags are written
    /// after the base tags with the indexer, so a provider key equal to a base key overwrites it.
    /// Providers run as entitlement, antivirus, then dedicated IP, and the later one wins.
    /// </summary>
    public override IDictionary<string, string> GetDynamicTags()
    {
        // month_year is the three-letter month and four-digit year in UTC with invariant culture.
        // is_admin_mode is null when IsRunningInAdminMode is null.
        var tags = new Dictionary<string, string>
        {
            { "month_year", DateTime.UtcNow.ToString("MMM-yyyy", CultureInfo.InvariantCulture) },
            { "language", _appSettingsManager.Settings.Culture },
            { "default_encoding", Encoding.Default.EncodingName },
            { "app_theme", _appSettingsManager.Settings.Theme.ToString() },
            { "monitor_count", Screen.AllScreens.Length.ToString() },
            { "is_admin_mode", IsRunningInAdminMode?.ToString() },
            { "is_location_service_enabled", SystemUtility.IsLocationServiceEnabled() ? "On" : "Off" },
        };

        // Copied to a local so a reassignment between the null check and the call can't cause a
        // NullReferenceException.
        var tpVersionProvider = ThreatProtectionVersionProvider;
        if (tpVersionProvider != null)
        {
            // This call has no try/catch around it, so an exception it throws propagates out of
            // GetDynamicTags.
            var tpVersion = tpVersionProvider();
            if (!string.IsNullOrEmpty(tpVersion))
            {
                tags["threat_protection_version"] = tpVersion;
            }
        }

        // Add entitlement tags dynamically
        AddEntitlementTags(tags);
        AddAntivirusTags(tags);
        AddDedicatedIpTags(tags);

        return tags;
    }

    public override string GetRelease()
    {
        var modeText = IsDebugMode ? "-debug" : "-release";
        // The cached ProductVersion is preferred; the version is computed only when it is null.
        var version = ApplicationHelper.ProductVersion ?? ApplicationHelper.GetProductVersion();
        return $"{ApplicationName}{modeText}@{version}";
    }

    protected override string GetRawUserAgent()
    {
        return AppBase.CustomUserAgent;
    }

    private void AddEntitlementTags(IDictionary<string, string> tags)
    {
        var entitlementTagsProvider = EntitlementTagsProvider;
        if (entitlementTagsProvider == null)
        {
            return;
        }

        try
        {
            var entitlementTags = entitlementTagsProvider();
            if (entitlementTags == null)
            {
                return;
            }

            foreach (var entitlementTag in entitlementTags)
            {
                // Entries with a null or empty key or value are skipped rather than stored.
                if (!string.IsNullOrEmpty(entitlementTag.Key) && !string.IsNullOrEmpty(entitlementTag.Value))
                {
                    tags[entitlementTag.Key] = entitlementTag.Value;
                }
            }
        }
        catch (Exception)
        {
            // Ignore entitlement tag errors to avoid interfering with crash reporting
        }
    }

    private void AddAntivirusTags(IDictionary<string, string> tags)
    {
        var antivirusProvider = InstalledAntivirusProvider;
        if (antivirusProvider == null)
        {
            return;
        }

        try
        {
            var installed = antivirusProvider();
            if (installed == null)
            {
                return;
            }

            // The category is set whenever the provider returns an array, even an empty one; the
            // products tag is added only when the formatted text is non-empty.
            tags["detected_antivirus_category"] = AntivirusTagHelper.GetCategory(installed);

            var products = AntivirusTagHelper.FormatProducts(installed);
            if (!string.IsNullOrEmpty(products))
            {
                tags["detected_antivirus_products"] = products;
            }
        }
        catch (Exception)
        {
            // Ignore antivirus tag errors to avoid interfering with crash reporting.
        }
    }

    private void AddDedicatedIpTags(IDictionary<string, string> tags)
    {
        var dedicatedIpProvider = DedicatedIpCountProvider;
        if (dedicatedIpProvider == null)
        {
            return;
        }

        try
        {
            var count = dedicatedIpProvider();

            // Example: 0 gives has_dedicated_ip "false" and count "0"; 2 gives "true" and "2";
            // null omits both keys.
            if (count is { } resolvedCount)
            {
                tags["has_dedicated_ip"] = resolvedCount > 0 ? "true" : "false";
                tags["dedicated_ip_count"] = resolvedCount.ToString(CultureInfo.InvariantCulture);
            }
            // else: omit both the has_dedicated_ip and dedicated_ip_count keys entirely.
        }
        catch (Exception)
        {
            // Ignore dedicated IP tag errors to avoid interfering with crash reporting.
        }
    }
}
