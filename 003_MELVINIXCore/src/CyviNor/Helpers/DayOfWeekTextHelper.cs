using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyviNor.Helpers;

/// <summary>
/// Day names in the user interface language, for the scheduled-scan rows and day toggles.
/// </summary>
public static class DayOfWeekTextHelper
{
    private const string DaySeparator = ", ";

    public static string GetDayText(DayOfWeek day)
    {
        return Capitalize(CultureInfo.CurrentUICulture.DateTimeFormat.GetDayName(day));
    }

    public static string GetDayShortText(DayOfWeek day)
    {
        return Capitalize(CultureInfo.CurrentUICulture.DateTimeFormat.GetAbbreviatedDayName(day));
    }

    /// <summary>
    /// The days in week order (from the culture's first day of the week), each once, joined by commas.
    /// </summary>
    public static string GetDaysText(IEnumerable<DayOfWeek> days)
    {
        if (days == null)
        {
            return string.Empty;
        }

        DayOfWeek firstDay = CultureInfo.CurrentUICulture.DateTimeFormat.FirstDayOfWeek;
        return string.Join(DaySeparator, days
            .Distinct()
            .OrderBy(day => ((int)day - (int)firstDay + 7) % 7)
            .Select(GetDayText));
    }

    private static string Capitalize(string text)
    {
        return string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0], CultureInfo.CurrentUICulture) + text.Substring(1);
    }
}
