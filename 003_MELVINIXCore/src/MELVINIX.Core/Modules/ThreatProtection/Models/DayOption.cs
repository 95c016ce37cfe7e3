/*
 * Immutable pairing of an optional day with its display label; a null Day is allowed.
 */
using System;

namespace MELVINIX.Core.Modules.ThreatProtection.Models;

public sealed class DayOption
{
    public DayOption(DayOfWeek? day, string label)
    {
        Day = day;
        Label = label;
    }

    public DayOfWeek? Day { get; }

    public string Label { get; }
}
