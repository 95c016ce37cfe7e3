using System;
using MELVINIX.Common.Bindings;
using CyviNor.Helpers;

namespace MELVINIX.Core.Modules.ThreatProtection.Models;

public sealed class DayToggleOption : BindableProperty
{
    public DayToggleOption(DayOfWeek day)
    {
        Day = day;
    }

    public DayOfWeek Day { get; }

    /// <summary>
    /// Labels are read from the helper on each access, so they follow the current language once
    /// RefreshLocalizedText raises change notifications.
    /// </summary>
    public string ShortLabel => DayOfWeekTextHelper.GetDayShortText(Day);

    public string FullLabel => DayOfWeekTextHelper.GetDayText(Day);

    public bool IsSelected
    {
        // Unselected until set.
        get => Get(nameof(IsSelected), false);
        set => Set(value);
    }

    /// <summary>Re-fires PropertyChanged for <see cref="ShortLabel"/> and <see cref="FullLabel"/> so the toggle pill re-renders after the user switches the app language at runtime.</summary>
    public void RefreshLocalizedText()
    {
        RaisePropertyChanged(nameof(ShortLabel));
        RaisePropertyChanged(nameof(FullLabel));
    }
}
