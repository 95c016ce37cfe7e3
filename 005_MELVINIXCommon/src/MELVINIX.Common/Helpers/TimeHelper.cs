using System;
using System.Collections.Generic;

namespace MELVINIX.Common.Helpers;

/// <summary>
/// Helper class for time operations and conversions.
/// </summary>
public static class TimeHelper
{
  /// <summary>
  /// Converts local time to UTC time of day and adjusts days accordingly.
  /// </summary>
  /// <param name="localHour">Hour in local time (0-23).</param>
  /// <param name="localMinute">Minute in local time (0-59).</param>
  /// <param name="localDays">Days of week in local time.</param>
  /// <returns>Tuple containing UTC time and adjusted days.</returns>
  public static (TimeOnly UtcTime, IReadOnlyList<DayOfWeek> UtcDays) ToUtcTimeOfDay(int localHour, int localMinute, IEnumerable<DayOfWeek> localDays)
  {
    List<DayOfWeek> utcDays = [];
    DateTimeOffset? earliestUtcTime = null;

    foreach (DayOfWeek day in localDays)
    {
      DateTime localDateTime = NextDateForDayOfWeek(DateTime.Today, day)
        .AddHours(localHour)
        .AddMinutes(localMinute);

      DateTimeOffset localOffset = new(localDateTime, TimeZoneInfo.Local.GetUtcOffset(localDateTime));
      DateTimeOffset utcDateTime = localOffset.ToUniversalTime();

      if (!earliestUtcTime.HasValue || utcDateTime < earliestUtcTime)
      {
        earliestUtcTime = utcDateTime;
      }

      utcDays.Add(utcDateTime.DayOfWeek);
    }

    TimeOnly utcTime = earliestUtcTime.HasValue
      ? TimeOnly.FromDateTime(earliestUtcTime.Value.DateTime)
      : default;

    return (utcTime, utcDays);
  }

  /// <summary>
  /// Converts UTC time of day to local time and adjusts days accordingly.
  /// </summary>
  /// <param name="utcHour">Hour in UTC time (0-23).</param>
  /// <param name="utcMinute">Minute in UTC time (0-59).</param>
  /// <param name="utcDays">Days of week in UTC time.</param>
  /// <returns>Tuple containing local time and adjusted days.</returns>
  public static (TimeOnly LocalTime, IReadOnlyList<DayOfWeek> LocalDays) ToLocalTimeOfDay(uint utcHour, uint utcMinute, IEnumerable<DayOfWeek> utcDays)
  {
    List<DayOfWeek> localDays = [];
    DateTimeOffset? earliestLocalTime = null;

    foreach (DayOfWeek day in utcDays)
    {
      DateTime utcDateTime = NextDateForDayOfWeek(DateTime.UtcNow.Date, day);
      DateTime localDateTime = utcDateTime.AddHours(utcHour).AddMinutes(utcMinute);

      DateTimeOffset utcOffset = new(localDateTime, TimeSpan.Zero);
      DateTimeOffset localTime = utcOffset.ToLocalTime();

      if (!earliestLocalTime.HasValue || utcOffset < new DateTimeOffset(earliestLocalTime.Value.UtcDateTime, TimeSpan.Zero))
      {
        earliestLocalTime = localTime;
      }

      localDays.Add(localTime.DayOfWeek);
    }

    TimeOnly localTimeOnly = earliestLocalTime.HasValue
      ? TimeOnly.FromDateTime(earliestLocalTime.Value.DateTime)
      : default;

    return (localTimeOnly, localDays);
  }

  /// <summary>
  /// Gets the next occurrence of the specified day of week.
  /// </summary>
  private static DateTime NextDateForDayOfWeek(DateTime startFrom, DayOfWeek targetDay)
  {
    int daysUntilTarget = ((int) targetDay - (int) startFrom.DayOfWeek + 7) % 7;
    return startFrom.AddDays(daysUntilTarget);
  }
}
