using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using MELVINIX.Assets;
using MELVINIX.Core.Modules.ThreatProtection.Models;
using MELVINIX.ThreatProtection.Enums;

namespace CyviNor.Converters;

// Composes the device-scans row accessibility description.
// Row mode (default) reads:
//   [0]   Host          (resource key, localized)
//   [1]   Tags          (IEnumerable<DeviceScanTag>)
//   [2]   ReportStatus
//   [3]   CreatedDate
//   [4]   Count
//   [5]   IsCount       (bool)
//   [6]   Manual scan running (bool)
//   [7]   Scheduled scan running (bool)
// Header mode (parameter equals HeaderMode) reads:
//   [0] Host, [1] Tags, [2] Status, [3] CreatedDate, [4] Count, [5] Item count (int)
public class DeviceScanNarrativeConverter : IMultiValueConverter
{
    public const string HeaderMode = "Header";

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Sentinel guard, multi-value bindings that are not yet resolved
        // surface UnsetValue and the join would render that token literally.
        if (values == null || values.Any(v => v == DependencyProperty.UnsetValue))
            return string.Empty;

        // Header mode is checked before the eight-value guard because it needs only six values.
        if (string.Equals(parameter as string, HeaderMode, StringComparison.Ordinal))
            return ConvertHeader(values, culture);

        // Row mode needs all eight values. Fewer values give an empty narration rather than a
        // partial one.
        if (values.Length < 8)
            return string.Empty;

        // Row mode treats [0] as a resource key. Header mode uses the host text verbatim.
        var host = Localize(values[0] as string);
        var tagsList = FormatTags(values[1] as IEnumerable<DeviceScanTag>);
        // A missing date falls back to DateTime.MinValue, which still formats, e.g. "January 01".
        var createdDate = values[3] is DateTime dt ? dt : DateTime.MinValue;
        int count = values[4] is int i ? i : 0;
        bool isCount = values[5] is bool b1 && b1;
        bool isManualRunning = values[6] is bool b2 && b2;
        bool isScheduledRunning = values[7] is bool b3 && b3;

        var name = values[2] is ScanHistoryStatus reportStatus ? Localize(StatusKey(reportStatus)) : string.Empty;
        // Full month name and two-digit day in the given culture, e.g. "March 05".
        var date = createdDate.ToString("MMMM dd", culture);
        var time = createdDate.ToString(culture.DateTimeFormat.ShortTimePattern, culture);

        // A running scan reads the in-progress status rather than the
        // previous scan's status.
        if (isManualRunning || isScheduledRunning)
        {
            // When both scans run, the manual label wins.
            string scanLabel = isManualRunning ? Strings.ManualScanInProgress : Strings.ScheduledScanInProgress;
            return string.Format(culture, Strings.DeviceScanRowInProgressNarration, host, tagsList, scanLabel);
        }

        // Skip the numeral entirely when Count is not part of the row's semantics.
        if (!isCount)
            return string.Format(culture, Strings.DeviceScanRowNarrationWithoutCount, host, tagsList, name, date, time);

        // Only counts above 1 use the plural format, so 0 and 1 both read through the singular
        // format.
        string threatsLabel = string.Format(culture,
            count > 1 ? Strings.MultipleThreatsDetectedTextFormat : Strings.ThreatBlockedSingularTextFormat, count);

        return string.Format(culture, Strings.DeviceScanRowNarration, host, tagsList, name, date, time, threatsLabel);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException("DeviceScanNarrativeConverter does not support two-way binding.");

    // Compose the overall accessibility narrative at header scope.
    // Input:
    //   [0] Host
    //   [1] Tags (IEnumerable<DeviceScanTag>)
    //   [2] Status
    //   [3] Date
    //   [4] Count
    //   [5] Item count (int)
    // A zero Count uses the clean narration.
    private static string ConvertHeader(object[] values, CultureInfo culture)
    {
        if (values.Length < 6)
            return string.Empty;

        string host = values[0] as string ?? string.Empty;
        string tagsList = FormatTags(values[1] as IEnumerable<DeviceScanTag>);
        string statusPhrase = values[2] is ScanHistoryStatus reportStatus ? Localize(StatusKey(reportStatus)) : string.Empty;
        var date = values[3] is DateTime dt ? dt : DateTime.MinValue;
        string dateText = date.ToString("MMMM dd", culture);
        string timeText = date.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
        int itemCount = values[5] is int n ? n : 0;
        int count = values[4] is int c ? c : 0;

        // Both header formats take itemCount as their last argument. The threat label is inserted
        // before it only when Count is non-zero.
        if (count == 0)
            return string.Format(culture, Strings.DeviceScanReportHeaderNarrationClean, host, tagsList, statusPhrase, dateText, timeText, itemCount);

        string threatsLabel = string.Format(culture,
            count > 1 ? Strings.MultipleThreatsDetectedTextFormat : Strings.ThreatBlockedSingularTextFormat, count);

        return string.Format(culture, Strings.DeviceScanReportHeaderNarration, host, tagsList, statusPhrase, dateText, timeText, threatsLabel, itemCount);
    }

    // Maps the scan status onto the matching Strings.resx key.
    private static string StatusKey(ScanHistoryStatus status)
    {
        // Stopped reads the "Cancelled" resource, and unlisted statuses read "Unknown".
        return status switch
        {
            ScanHistoryStatus.Running => nameof(ScanHistoryStatus.Running),
            ScanHistoryStatus.Completed => nameof(ScanHistoryStatus.Completed),
            ScanHistoryStatus.Stopped => "Cancelled",
            ScanHistoryStatus.Failed => nameof(ScanHistoryStatus.Failed),
            ScanHistoryStatus.Skipped => nameof(ScanHistoryStatus.Skipped),
            _ => "Unknown",
        };
    }

    private static string Localize(string key)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;

        // A key with no resource text is narrated as the key itself rather than left blank.
        return Strings.ResourceManager.GetString(key) ?? key;
    }

    // Joins the tags into a single narration segment using the narrator
    // concatenation format. Missing or empty tags render as empty.
    private static string FormatTags(IEnumerable<DeviceScanTag> tags)
    {
        if (tags == null)
            return string.Empty;

        var localized = tags.Select(TagText)
                            .Where(t => !string.IsNullOrWhiteSpace(t))
                            .ToList();

        if (localized.Count == 0)
            return string.Empty;

        // Tags are folded pairwise: A, B, C becomes Concat(Concat(A, B), C).
        var joined = localized[0];
        for (int i = 1; i < localized.Count; i++)
            joined = string.Format(CultureInfo.CurrentCulture, Strings.NarratorStringConcatFormat, joined, localized[i]);

        return joined;
    }

    // Single tag narration text. Tags with a LabelKey resolve through
    // Strings, tags without one use LabelText verbatim. The folder scan tag
    // resolves through the FolderScanTagNarration format.
    private static string TagText(DeviceScanTag tag)
    {
        if (tag == null)
            return string.Empty;

        if (string.IsNullOrEmpty(tag.LabelKey))
            return tag.LabelText ?? string.Empty;

        // The folder scan tag puts its LabelText into a format instead of resolving it as a key.
        if (tag.LabelKey == "FolderScan")
            return string.Format(CultureInfo.CurrentCulture, Strings.FolderScanTagNarration, tag.LabelText);

        return Localize(tag.LabelKey);
    }
}
