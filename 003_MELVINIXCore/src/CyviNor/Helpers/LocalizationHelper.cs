using System.Globalization;
using MELVINIX.Assets;

namespace CyviNor.Helpers
{
    /// <summary>
    /// Looks up the localized text of a MELVINIX.Assets string by its key.
    /// </summary>
    public static class LocalizationHelper
    {
        /// <summary>
        /// The text under the key in the current language (Strings.Culture); null if the key is null or unknown.
        /// </summary>
        public static string Get(string key)
        {
            return Get(key, Strings.Culture);
        }

        /// <summary>
        /// The text under the key in the given culture (falling back to the neutral language); null if the key is null or unknown.
        /// </summary>
        public static string Get(string key, CultureInfo culture)
        {
            return string.IsNullOrEmpty(key) ? null : Strings.ResourceManager.GetString(key, culture);
        }
    }
}
