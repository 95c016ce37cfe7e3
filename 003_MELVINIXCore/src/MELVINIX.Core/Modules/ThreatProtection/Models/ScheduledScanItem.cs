/*
 * Bindable model for one row in the scheduled scans list: the scan type, an optional folder, the
 * days, the time, and the enable and catch-up switches. It derives display values from these: a
 * folder name, a zero-padded time, a localization key for the type, and a full narrator sentence.
 * It also keeps a row of seven day toggles in sync with Days, and RefreshLocalizedText re-notifies
 * the language-dependent text after a runtime language change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MELVINIX.Common.Bindings;
using MELVINIX.Assets;
using CyviNor.Helpers;

namespace MELVINIX.Core.Modules.ThreatProtection.Models
{
    public class ScheduledScanItem : BindableProperty
    {
        private static DayToggleOption CreateDayToggle(DayOfWeek day) => new(day);

        /// <summary>
        /// Each instance gets its own seven toggles, in order from Monday to Sunday. They are only
        /// changed through the Days setter, not read back into Days.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<DayToggleOption> DayToggles { get; } = new[]
        {
            CreateDayToggle(DayOfWeek.Monday),
            CreateDayToggle(DayOfWeek.Tuesday),
            CreateDayToggle(DayOfWeek.Wednesday),
            CreateDayToggle(DayOfWeek.Thursday),
            CreateDayToggle(DayOfWeek.Friday),
            CreateDayToggle(DayOfWeek.Saturday),
            CreateDayToggle(DayOfWeek.Sunday),
        };

        private void UpdateToggleSelections(IReadOnlyList<DayOfWeek>? selectedDays)
        {
            // A null Days clears every toggle. Duplicates in the list make no difference.
            var days = selectedDays ?? System.Array.Empty<DayOfWeek>();
            foreach (var toggle in DayToggles)
            {
                toggle.IsSelected = days.Contains(toggle.Day);
            }
        }

        public string? Id
        {
            get => Get<string?>(nameof(Id), null);
            set => Set(value);
        }
        public ScanType Type
        {
            get => Get(nameof(Type), ScanType.None);
            set => Set(value);
        }

        public string? FolderPath
        {
            get => Get<string?>(nameof(FolderPath), null);
            set
            {
                // FolderName is computed from FolderPath, so it is re-notified here.
                Set(value);
                RaisePropertyChanged(nameof(FolderName));
            }
        }

        public string? FolderName
        {
            get
            {
                // A null, empty or whitespace path is returned unchanged.
                if (string.IsNullOrWhiteSpace(FolderPath)) return FolderPath;
                // Trailing separators are trimmed first so GetFileName finds the last segment.
                // Example: "C:\Data\Reports\" gives "Reports". If no name remains after trimming,
                // the full path is returned.
                var trimmed = FolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var name = Path.GetFileName(trimmed);
                return string.IsNullOrEmpty(name) ? FolderPath : name;
            }
        }
        public IReadOnlyList<DayOfWeek>? Days
        {
            get => Get<IReadOnlyList<DayOfWeek>?>(nameof(Days), null);
            set
            {
                // Toggles are synced after storing the value, and DayToggles is re-notified so the
                // pill row refreshes.
                Set(value);
                UpdateToggleSelections(value);
                RaisePropertyChanged(nameof(DayToggles));
            }
        }
        public bool Enabled
        {
            // New rows default to enabled, with catch-up off.
            get => Get(nameof(Enabled), true);
            set => Set(value);
        }
        public bool CatchUpEnabled
        {
            get => Get(nameof(CatchUpEnabled), false);
            set => Set(value);
        }

        public int Hour
        {
            get => Get(nameof(Hour), 0);
            set => Set(value);
        }

        public int Minute
        {
            get => Get(nameof(Minute), 0);
            set => Set(value);
        }

        /// <summary>
        /// Any type other than Quick, Full or Folder maps to the GlobalEmpty key.
        /// </summary>
        public string TypeTextKey => Type switch
        {
            ScanType.Quick => nameof(Strings.QuickScan),
            ScanType.Full => nameof(Strings.FullScan),
            ScanType.Folder => nameof(Strings.FolderScan),
            _ => nameof(Strings.GlobalEmpty),
        };

        /// <summary>
        /// D2 pads each part to two digits: Hour 7 and Minute 5 give "07:05".
        /// </summary>
        public string TimeText => $"{Hour:D2}:{Minute:D2}";

        /// <summary>
        /// Narrator-friendly phrase for the row as a whole. Folder scans substitute the folder name at the Type position. The trailing catch-up fragment appends with the locked narration format when catch-up is enabled.
        /// </summary>
        public string NarrationText
        {
            get
            {
                // The type key is resolved at read time, so the current culture applies; a missing
                // resource yields an empty string.
                var typeText = Strings.ResourceManager.GetString(TypeTextKey) ?? string.Empty;
                // Folder scans with a usable name use the folder narration format with the name,
                // instead of the plain type text.
                var subject = Type == ScanType.Folder && !string.IsNullOrEmpty(FolderName)
                    ? string.Format(CultureInfo.CurrentCulture, Strings.FolderScanTagNarration, FolderName)
                    : typeText;
                // Builds the row sentence from the subject, the day text from DayOfWeekTextHelper
                // and TimeText. When catch-up is on, the catch-up fragment is then joined on
                // through the concatenation format.
                var rowLine = string.Format(CultureInfo.CurrentCulture, Strings.ScheduledScanRowNarration, subject, DayOfWeekTextHelper.GetDaysText(Days), TimeText);
                return CatchUpEnabled
                    ? string.Format(CultureInfo.CurrentCulture, Strings.NarratorStringConcatFormat, rowLine, Strings.CatchupScan)
                    : rowLine;
            }
        }

        /// <summary>Re-fires PropertyChanged for the localized text accessors so the schedule-scans window reflects the new language when the user switches at runtime.</summary>
        public void RefreshLocalizedText()
        {
            // Each toggle re-notifies its own labels, then NarrationText is re-notified because it
            // is built from localized resources.
            foreach (var toggle in DayToggles)
            {
                toggle.RefreshLocalizedText();
            }
            RaisePropertyChanged(nameof(NarrationText));
        }
    }
}
