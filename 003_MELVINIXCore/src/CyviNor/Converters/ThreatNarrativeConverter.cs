/*
 * Builds a narration sentence for a threat event, an allow-list entry, or a plain table row, and
 * chooses among them by the type of the first bound value. Threat events are described from their
 * object kind, timestamp, distinct threat names and categories, and, for files, whether the bound
 * view name is the quarantine view. All text comes from localized templates in Strings that
 * string.Format fills by position, so each template's placeholder order must match the argument
 * order used here.
 */
using MELVINIX.Assets;
using MELVINIX.Core.Model;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Interfaces;
using CyviNor.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Tpservices;

namespace CyviNor.Converters
{
    public class ThreatNarrativeConverter : IMultiValueConverter
    {
        /// <summary>
        /// Compared case-sensitively with the text of the second bound value to select the
        /// quarantine templates for files.
        /// </summary>
        public const string QuarantineViewName = "Quarantine";

        /// <summary>
        /// Compared ignoring case with the path's extension to detect temporary files, whose names
        /// are left out of the narration.
        /// </summary>
        private const string TemproaryFileExtention = ".tmp";
        /// <summary>
        /// Row input reads index 4, so a row needs at least five bound values.
        /// </summary>
        private const int RowFallbackValueCount = 5;

        /// <summary>
        /// Reads values[0] unconditionally, so at least one value must be bound.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values[0] is IThreat threat)
            {
                string viewName = string.Empty;
                // The view name is optional and defaults to empty, which selects the download
                // templates for files.
                if (values.Length > 1 && values[1] != null)
                {
                    viewName = values[1].ToString();
                }
                return BuildThreatNarration(threat, viewName);
            }

            if (values[0] is ExclusionItemEx allowItem)
            {
                return BuildAllowListNarration(allowItem);
            }

            // Anything else is treated as row data laid out by index. Indexes 0 and 1 are not read
            // here.
            return BuildRowNarration(values);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException("ThreatNarrativeConverter does not support two-way binding.");

        private string BuildThreatNarration(IThreat threat, string viewName)
        {
            // The date shows the month name and a two-digit day in the current culture (for
            // example "March 05" in English), and the time uses the culture's short time pattern.
            string date = GetFriendlyTimestamp(threat.Timestamp);
            string time = threat.Timestamp.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern, CultureInfo.CurrentCulture);

            // A null Threats collection gives empty lists. Blank names are dropped, and duplicates
            // are removed with a case-sensitive comparison, so repeated detections of one name
            // appear once.
            var threatNames = threat.Threats?
                                .Select(t => t.Name)
                                .Where(n => !string.IsNullOrWhiteSpace(n))
                                .Distinct().ToList() ?? new List<string>();

            var categoryNames = threat.Threats?
                                .Select(t => t.CategoryName)
                                .Where(c => !string.IsNullOrWhiteSpace(c))
                                .Distinct().ToList() ?? new List<string>();

            string categoryString = FormatList(categoryNames);
            string threatNamesString = FormatList(threatNames);

            // Decides between the quarantine templates with and without a category.
            bool hasCategory = categoryNames.Count > 0;

            string resultText;

            // Ads and web kinds show only the extracted domain, network attacks show the raw
            // source plus the threat names, and unknown kinds use the raw source.
            switch (threat.ObjectKind)
            {
                case ObjectKind.File:
                case ObjectKind.FileSha256:
                    resultText = FormatFileNarration(threat, date, time, categoryString, threatNamesString, hasCategory, viewName);
                    break;
                case ObjectKind.Adware:
                    resultText = string.Format(Strings.AdsTrackersNarration, DomainUtility.ExtractDomain(threat?.Source), date, time, categoryString);
                    break;
                case ObjectKind.Url:
                case ObjectKind.Web:
                case ObjectKind.WebContent:
                    resultText = string.Format(Strings.WebLinkNarration, DomainUtility.ExtractDomain(threat?.Source), date, time, categoryString);
                    break;
                case ObjectKind.Network:
                    resultText = string.Format(Strings.NetworkAttackNarration, threat?.Source, date, time, categoryString, threatNamesString);
                    break;
                default:
                    resultText = string.Format(Strings.DefaultThreatNarration, threat?.Source, date, time, categoryString);
                    break;
            }
            return resultText;
        }

        private string BuildRowNarration(object[] values)
        {
            // Each check returns an empty string instead of throwing when the row is incomplete or
            // a value has the wrong type.
            if (values.Length < RowFallbackValueCount) return string.Empty;
            if (values[2] is not string filePath) return string.Empty;
            if (values[3] is not ThreatAction action) return string.Empty;
            if (values[4] is not DateTime timestamp) return string.Empty;

            // Every action other than Quarantine is shown as Blocked.
            var actionLabel = action == ThreatAction.Quarantine ? Strings.Quarantine : Strings.Blocked;
            var friendlyDate = GetFriendlyTimestamp(timestamp);
            var time = timestamp.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern, CultureInfo.CurrentCulture);

            // A temporary file gets a template without a file name. Otherwise only the file name,
            // not the full path, is shown.
            return string.Equals(Path.GetExtension(filePath), TemproaryFileExtention, StringComparison.OrdinalIgnoreCase) ?
                string.Format(Strings.FileQuarantineNarrationTempFileWithoutCategory, actionLabel, friendlyDate, time) :
                string.Format(Strings.FileQuarantineNarrationWithoutCategory, Path.GetFileName(filePath), actionLabel, friendlyDate, time);
        }

        private string BuildAllowListNarration(ExclusionItemEx item)
        {
            string source = item.Source;
            // A blank source produces no narration at all.
            if (string.IsNullOrWhiteSpace(source)) return string.Empty;

            var label = GetNarrationLabel(item.Type);

            // Only file kinds can count as temporary files. A URL ending in .tmp still uses the
            // normal template.
            bool isTempFile = item.Type is ObjectKind.File or ObjectKind.FileSha256
                              && string.Equals(Path.GetExtension(source), TemproaryFileExtention, StringComparison.OrdinalIgnoreCase);

            if (isTempFile) return string.Format(Strings.AllowListTempFileNarration, label);

            string detail = GetThreatDetail(item.Type, source);
            // An empty detail, for example a source that ends in a path separator and so has no
            // file name, produces no narration.
            if (string.IsNullOrEmpty(detail)) return string.Empty;

            return string.Format(Strings.AllowListNarration, label, detail);
        }

        private string FormatFileNarration(IThreat threat, string date, string time, string categories, string names, bool hasCategory, string viewName)
        {
            // Only FileQuarantine events are labelled as quarantined. Every other file threat
            // reads as blocked.
            string actionLabel = threat is FileQuarantine ? Strings.Quarantine : Strings.Blocked;
            bool isTempFile = !string.IsNullOrEmpty(threat?.Source) &&
                              string.Equals(Path.GetExtension(threat?.Source), TemproaryFileExtention, StringComparison.OrdinalIgnoreCase);

            string template;
            if (isTempFile)
            {
                // The quarantine view uses the category or no-category temp template, and every
                // other view uses the downloads template. Arguments are {0} action, {1} date, {2}
                // time, {3} categories and {4} names, and any of them a template omits is ignored.
                template = viewName == QuarantineViewName ? hasCategory ? Strings.FileQuarantineNarrationTempFile : Strings.FileQuarantineNarrationTempFileWithoutCategory : Strings.FileDownloadsNarrationTempFile;
                // "this file was temporarily quarantined / downloaded..."
                return string.Format(template, actionLabel, date, time, categories, names);
            }
            else
            {
                // The same choice for normal files, with the file name added first, so each later
                // argument moves up one position compared with the temp templates.
                template = viewName == QuarantineViewName ? hasCategory ? Strings.FileQuarantineNarration : Strings.FileQuarantineNarrationWithoutCategory : Strings.FileDownloadsNarration;
                // "The file X was quarantined / downloaded..."
                return string.Format(template, Path.GetFileName(threat?.Source ?? string.Empty), actionLabel, date, time, categories, names);
            }
        }

        private string GetNarrationLabel(ObjectKind type)
        {
            // Any kind not listed, network included, is labelled as a web link.
            return type switch
            {
                ObjectKind.File or ObjectKind.FileSha256 => Strings.FileDownload,
                ObjectKind.Adware => Strings.AdsAndTracker,
                ObjectKind.WebContent or ObjectKind.Url or ObjectKind.Web => Strings.WebLink,
                _ => Strings.WebLink
            };
        }

        private string GetThreatDetail(ObjectKind type, string source)
        {
            // For URLs/IPs, use the domain. For files, use the filename.
            if (type is ObjectKind.File or ObjectKind.FileSha256)
            {
                return Path.GetFileName(source);
            }

            // When no domain can be extracted, the raw source is shown.
            return DomainUtility.ExtractDomain(source) ?? source;
        }

        private string GetFriendlyTimestamp(DateTime dt)
        {
            return dt.ToString("MMMM dd", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Joins items with the localized list formats, and an empty or null list gives the Unknown
        /// text.
        /// </summary>
        private string FormatList(List<string> list)
        {
            if (list == null || !list.Any())
            {
                return Strings.Unknown;
            }

            if (list.Count == 1)
            {
                return list[0];
            }

            // This is a more natural way to format a list of items
            // For example, given a list with [apple], "apple" will be used
            // For example, given a list with [apple, orange], "apple and orange" will be used
            // For example, given a list with [apple, orange, banana], "apple, orange, and banana" will be used
            
            // Convert list to string.
            if (list.Count == 2)
            {
                // "apple and orange"
                return string.Format(Strings.NarratorListJoinFormat, list[0], list[1]);
            }

            string resultText = list[0];
            // "apple, orange, banana"
            for (int i = 1; i < list.Count - 1; i++)
            {
                // Builds the comma-joined prefix from every item but the last. For [a, b, c, d],
                // the loop runs for i = 1 and 2, giving Concat(Concat(a, b), c), and the join
                // format then adds d.
                resultText = string.Format(Strings.NarratorStringConcatFormat, resultText, list[i]);
            }

            // "apple, orange, and banana"
            return string.Format(Strings.NarratorListJoinFormat, resultText, list.Last());
        }
    }
}
