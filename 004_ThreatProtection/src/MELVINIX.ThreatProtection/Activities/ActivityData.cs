using System;
using System.Collections.Generic;
using System.Globalization;
using MELVINIX.Common.Helpers;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Reads the string values of <c>ActivityEvent.Data</c> and <c>Detection.AdditionalDetails</c>
    /// (keys in <see cref="ActivityDataKeys"/>).
    /// </summary>
    internal static class ActivityData
    {
        public static DateTime FromUnixSeconds(long seconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
        }

        public static string GetString(this IDictionary<string, string> data, string key)
        {
            return data != null && data.TryGetValue(key, out string value) ? value : null;
        }

        public static long GetLong(this IDictionary<string, string> data, string key)
        {
            return long.TryParse(data.GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
                ? value
                : 0;
        }

        public static bool GetBool(this IDictionary<string, string> data, string key)
        {
            return bool.TryParse(data.GetString(key), out bool value) && value;
        }

        public static TEnum GetEnum<TEnum>(this IDictionary<string, string> data, string key, TEnum defaultValue)
            where TEnum : struct, Enum
        {
            return Enum.TryParse(data.GetString(key), true, out TEnum value) ? value : defaultValue;
        }

        public static T GetJson<T>(this IDictionary<string, string> data, string key)
        {
            return JsonHelper.TryDeserializeJson<T>(data.GetString(key));
        }
    }
}
