using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using CyviNor.Enums;
using MELVINIX.Assets;

namespace UILib.Utils
{
    /// <summary>
    /// Reads the application's resources (styles, colours, scripts), the localized strings and embedded files, and switches the colour theme.
    /// </summary>
    public static class ResourceHelper
    {
        // The theme dictionaries (src/Resources/Themes/Dark.xaml and Light.xaml) hold the same keys.
        private const string ThemeFolder = "Resources/Themes/";
        private const string DarkThemeUri = "pack://application:,,,/MELVINIX.Core;component/src/" + ThemeFolder + "Dark.xaml";
        private const string LightThemeUri = "pack://application:,,,/MELVINIX.Core;component/src/" + ThemeFolder + "Light.xaml";

        public static Style SecondaryButton => GetStyle(nameof(SecondaryButton));

        public static Style CancelButton => GetStyle(nameof(CancelButton));

        public static Style GetStyle(string key)
        {
            return GetApplicationResource<Style>(key);
        }

        public static Color GetColor(string key)
        {
            return GetApplicationResource<Color>(key);
        }

        /// <summary>
        /// The script kept under the key in the application's resources; null if there is none.
        /// </summary>
        public static string GetScript(string key)
        {
            return GetApplicationResource<string>(key);
        }

        /// <summary>
        /// The application resource under the key if it is a T; default otherwise (also when there is no application).
        /// </summary>
        public static T GetApplicationResource<T>(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return default;
            }

            return UIHelper.RunOnDisplayThread(() => Application.Current?.TryFindResource(key) is T value ? value : default);
        }

        /// <summary>
        /// The localized resource of MELVINIX.Assets under the key, in the current culture; default if there is none.
        /// </summary>
        public static T GetLocalizedResource<T>(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return default;
            }

            return Strings.ResourceManager.GetObject(key, Strings.Culture) is T value ? value : default;
        }

        /// <summary>
        /// The text of the file embedded in this assembly under the name (the full manifest name or its end); null if there is none.
        /// </summary>
        public static string GetEmbeddedResource(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            Assembly assembly = typeof(ResourceHelper).Assembly;
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(item => item.Equals(name, StringComparison.OrdinalIgnoreCase)
                                        || item.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                return null;
            }

            using Stream stream = assembly.GetManifestResourceStream(resourceName);
            using StreamReader reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Puts the colour dictionary of the theme in place of the other one in the application's merged dictionaries.
        /// </summary>
        public static void ChangeColor(ThemeColor theme)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                if (Application.Current == null)
                {
                    return;
                }

                Collection<ResourceDictionary> dictionaries = Application.Current.Resources.MergedDictionaries;
                ResourceDictionary themeDictionary = new ResourceDictionary
                {
                    Source = new Uri(theme == ThemeColor.Light ? LightThemeUri : DarkThemeUri, UriKind.Absolute)
                };

                ResourceDictionary current = dictionaries.FirstOrDefault(IsThemeDictionary);
                if (current == null)
                {
                    dictionaries.Add(themeDictionary);
                    return;
                }

                if (current.Source == themeDictionary.Source)
                {
                    return;
                }

                dictionaries[dictionaries.IndexOf(current)] = themeDictionary;
            });
        }

        private static bool IsThemeDictionary(ResourceDictionary dictionary)
        {
            string source = dictionary.Source?.OriginalString;
            return source != null && source.Replace('\\', '/').IndexOf(ThemeFolder, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
