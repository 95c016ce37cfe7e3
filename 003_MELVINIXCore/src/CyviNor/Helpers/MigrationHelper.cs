using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using CyviNor.Settings;

namespace CyviNor.Helpers
{
    /// <summary>
    /// Brings files and settings of earlier versions into the current layout.
    /// </summary>
    public static class MigrationHelper
    {
        private static readonly AppFolder[] _cacheFolders = { AppFolder.Settings, AppFolder.Flags, AppFolder.DomainIcons, AppFolder.Diagnostics, AppFolder.BrowserUserData };

        /// <summary>
        /// Moves the cache folders that earlier versions kept directly under the cache root into this product's cache folder.
        /// </summary>
        /// <exception cref="AggregateException">The folders that could not be moved.</exception>
        public static void MigrateAppCacheFiles()
        {
            string oldRoot = ApplicationHelper.GetFolderPath(AppFolder.CacheRoot);
            List<Exception> errors = new List<Exception>();

            foreach (AppFolder folder in _cacheFolders)
            {
                string target = ApplicationHelper.GetFolderPath(folder);
                string source = Path.Combine(oldRoot, Path.GetFileName(target));
                if (!Directory.Exists(source) || Directory.Exists(target) || string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    Directory.Move(source, target);
                }
                catch (Exception ex)
                {
                    errors.Add(new IOException($"Could not move {source} to {target}: {ex.Message}", ex));
                }
            }

            if (errors.Count > 0)
            {
                throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Copies the values of a version 3 user.config (&lt;setting name="..."&gt;&lt;value&gt;...) onto the settings of the same name.
        /// </summary>
        public static void MigrateSettingsV3toV4(string configFile, AppSettings settings)
        {
            Dictionary<string, PropertyInfo> properties = typeof(AppSettings).GetProperties()
                .Where(property => property.CanWrite && property.GetSetMethod() != null)
                .ToDictionary(property => property.Name, StringComparer.OrdinalIgnoreCase);

            foreach (XElement setting in XDocument.Load(configFile).Descendants("setting"))
            {
                string name = (string)setting.Attribute("name");
                string value = setting.Element("value")?.Value;
                if (name == null || value == null || !properties.TryGetValue(name, out PropertyInfo property))
                {
                    continue;
                }

                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (type == typeof(string))
                {
                    property.SetValue(settings, value);
                }
                else if (type == typeof(bool) && bool.TryParse(value, out bool flag))
                {
                    property.SetValue(settings, flag);
                }
                else if (type.IsEnum && Enum.TryParse(type, value, true, out object member))
                {
                    property.SetValue(settings, member);
                }
            }

            settings.IsMigratedFromV3ToV4 = true;
        }
    }
}
