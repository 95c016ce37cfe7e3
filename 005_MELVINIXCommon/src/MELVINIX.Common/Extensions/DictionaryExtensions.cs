/*
 * Extension methods that look up a key in a dictionary and fall back to a caller-supplied default
 * when the key is missing or the stored text can't be converted; the methods share no state.
 */
namespace MELVINIX.Common.Extensions;

public static class DictionaryExtensions
{
    public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
    {
        return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
    }

    public static T GetNumberOrDefault<TKey, T>(this IDictionary<TKey, string> dictionary, TKey key, T defaultValue = default) where T : IConvertible
    {
        // A key that maps to null also yields the default. Convert.ChangeType uses the current
        // culture, so decimal separators depend on it, and any failed conversion (e.g. "abc" to
        // int) is swallowed.
        if (dictionary.TryGetValue(key, out var raw) && raw != null)
        {
            try
            {
                return (T)Convert.ChangeType(raw, typeof(T));
            }
            catch
            {
                // parse failed
            }
        }
        return defaultValue;
    }

    public static TEnum GetEnumOrDefault<TEnum>(this IDictionary<string, string> dict, string key, TEnum defaultValue = default)
        where TEnum : struct, Enum
    {
        // Enum.TryParse here is case-sensitive and also accepts numeric text, so "7" parses even
        // when 7 is not a named member.
        if (dict.TryGetValue(key, out var raw) && Enum.TryParse<TEnum>(raw, out var val))
        {
            return val;
        }
        return defaultValue;
    }

}
