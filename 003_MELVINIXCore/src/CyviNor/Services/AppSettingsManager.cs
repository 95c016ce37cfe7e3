/*
 * Loads, migrates and saves the application settings as a JSON file whose name carries the entry
 * assembly's version. The constructor runs once, through GetInstance. It first migrates the cache
 * folders. It then loads this version's file, or else the newest readable file from an earlier
 * version, or else new defaults. When it falls back to defaults it can import an older user.config
 * found under local application data. It writes the file at once whenever any of this changed what
 * is on disk. Later Save calls write immediately or through a 250 ms debounce, and every write
 * goes through one lock.
 */
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using CyviNor.Extensions;
using CyviNor.Helpers;
using CyviNor.Settings;
using CyviNor.Settings.Converters;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using VpnSDK.Enums;
using VpnSDK.Extensions;
using CyviNor.Enums;
using Serilog.Extensions.Logging;
using UILib.Utils;

namespace CyviNor.Services;

public class AppSettingsManager : IAppSettingsManager
{
    /// <summary>
    /// Holds the instance built by the first GetInstance call; later calls return it and ignore
    /// their logger argument.
    /// </summary>
    private static AppSettingsManager _instance;

    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    // *** This is a template for the settings file name ***
    private const string SettingsFileTemplate = "appsettings_*.json";
    private readonly string _settingsFileName = SettingsFileTemplate.Replace("*", CurrentAssemblyVersion.ToString());

    /// <summary>
    /// Folder under local application data that is searched recursively for the older-format
    /// user.config during import.
    /// </summary>
    private const string V3ConfigCorpName = "Sylano_Marketing,_Inc";
    private const string V3ConfigFileName = "user.config";

    /// <summary>
    /// Every write goes through SaveSettings under this lock, so immediate and debounced saves
    /// never write the file at the same time.
    /// </summary>
    private readonly object _locker = new();
    private readonly DebounceDispatcher _debouncer = new(DispatcherPriority.Normal);

    /// <summary>
    /// Options for reading and writing the settings file. The ApplicationCloseType converter is
    /// listed before the general string enum converter so that it is chosen for that enum.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new JsonDefaultStringEnumConverter<CyviNor.Enums.ApplicationCloseType>(),
            new JsonStringEnumConverter()
        },
    };

    /// <summary>
    /// Used only by SettingsDataString, so the diagnostic dump goes through
    /// NullifyUserSettingsJsonConverter instead of the file format.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptionsForNotifications = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new NullifyUserSettingsJsonConverter(),
            new JsonStringEnumConverter()
        }
    };

    /// <summary>
    /// Combined messages from failed cache-folder migrations in the constructor; null when there
    /// were none.
    /// </summary>
    public string LastMigrationIssue { get; set; }

    private AppSettingsManager(Microsoft.Extensions.Logging.ILogger logger)
    {
        _logger = logger;
        // Cache migration reports its failures as one AggregateException; each inner message is
        // kept and startup goes on. Any other exception type leaves the constructor.
        try
        {
            MigrationHelper.MigrateAppCacheFiles();
        }
        catch (AggregateException ex)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Directory migration issues:");
            foreach (var e in ex.InnerExceptions)
            {
                sb.AppendLine(e.Message);
            }

            LastMigrationIssue = sb.ToString();
            _logger.LogInformation(LastMigrationIssue);
        }

        SettingsFilePath = Path.Combine(SettingsDirectory, _settingsFileName);

        if (!Directory.Exists(SettingsDirectory))
        {
            Directory.CreateDirectory(SettingsDirectory);
        }

        // needToBeSaved forces an immediate write at the end. settingsFileCreated marks that
        // defaults were used, which is the only case in which the old-format import is tried.
        var needToBeSaved = false;
        var settingsFileCreated = false;

        try
        {
            if (File.Exists(SettingsFilePath))
            {
                Settings = LoadSettingsFromFile(SettingsFilePath);
            }
            else
            {
                _logger.LogInformation("Settings file not found.");

                if (TryLoadPrevConfig(out var appSettings))
                {
                    Settings = appSettings;

                    // Settings carried over from an earlier version's file get Vpn.DCO turned off
                    // before they are saved under this version's name.
                    Settings.Vpn.DCO = false;
                }
                else
                {
                    Settings = new AppSettings();
                    settingsFileCreated = true;
                    _logger.LogInformation("Created a new settings file.");
                }

                // Neither branch had a file for this version, so one is always written.
                needToBeSaved = true;
            }
        }
        catch (Exception e)
        {
            // An unreadable or unparsable file is replaced by defaults, and the save below
            // overwrites it.
            _logger.LogError(e, "Failed to load the settings. Will be created a new one.");
            Settings = new AppSettings();
            settingsFileCreated = true;
            needToBeSaved = true;
        }

        // The import is skipped when the defaults already have IsMigratedFromV3ToV4 set.
        if (settingsFileCreated && !Settings.IsMigratedFromV3ToV4)
        {
            try
            {
                var v3configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), V3ConfigCorpName);

                if (Directory.Exists(v3configDir))
                {
                    // When several user.config files exist in subfolders, only the one written
                    // most recently is imported.
                    var latestConfigFile = Directory.EnumerateFiles(v3configDir, V3ConfigFileName, SearchOption.AllDirectories)
                        .OrderByDescending(f => File.GetLastWriteTime(f))
                        .FirstOrDefault();

                    if (!string.IsNullOrEmpty(latestConfigFile))
                    {
                        MigrationHelper.MigrateSettingsV3toV4(latestConfigFile, Settings);

                        Settings.Vpn.DCO = false;
                        _logger.LogInformation("V3 settings migrated successfully.");
                    }
                }
                else
                {
                    _logger.LogInformation("V3 settings not found for migration.");
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to migrate v3 settings.");
            }
        }

        // A stored protocol marked obsolete is switched to Standard and saved, so it is not
        // carried into later runs.
        if (Settings.Vpn.ConnectionProtocol.IsObsolete())
        {
            needToBeSaved = true;
            Settings.Vpn.ConnectionProtocol = NetworkConnectionType.Standard;
        }

        if (needToBeSaved)
        {
            // Saves synchronously so the file exists before the constructor returns.
            Save(saveNow: true);
        }

        _logger.LogInformation("Settings Version Number: {Version}", CurrentAssemblyVersion);
    }

    public string SettingsFilePath { get; }
    public AppSettings Settings { get; }

    /// <summary>
    /// Returns the settings JSON between start and end marker lines; if serialization fails, the
    /// markers enclose an empty string.
    /// </summary>
    public string SettingsDataString
    {
        get
        {
            var appSettingsJson = string.Empty;
            try
            {
                appSettingsJson = JsonSerializer.Serialize(Settings, _jsonSerializerOptionsForNotifications);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to blank the user properties.");
            }

            return $"---- Application Settings Start----{Environment.NewLine}{appSettingsJson}{Environment.NewLine}---- Application Settings End----";
        }
    }

    /// <summary>
    /// Drives both the settings file name and the upper version limit in TryLoadPrevConfig.
    /// </summary>
    private static Version CurrentAssemblyVersion => Assembly.GetEntryAssembly().GetName().Version;

    private string SettingsDirectory => ApplicationHelper.GetFolderPath(AppFolder.Settings);

    public static AppSettingsManager GetInstance(Microsoft.Extensions.Logging.ILogger logger = null)
    {
        if (_instance == null)
        {
            logger = logger ?? new SerilogLoggerProvider().CreateLogger("App.Settings");
            _instance = new AppSettingsManager(logger);
        }

        return _instance;
    }

    /// <summary>
    /// With saveNow the write happens on the caller's thread. Otherwise it is handed to the
    /// debouncer with a 250 ms interval, so a burst of calls can collapse into one write.
    /// </summary>
    public void Save(bool saveNow = false)
    {
        if (saveNow)
            SaveSettings();
        else
            _debouncer.Debounce(250, p => SaveSettings());
    }

    /// <summary>
    /// Read and parse errors propagate; the constructor and TryLoadPrevConfig catch them.
    /// </summary>
    private AppSettings LoadSettingsFromFile(string settingsFileName)
    {
        var json = File.ReadAllText(settingsFileName);
        return JsonSerializer.Deserialize<AppSettings>(json, _jsonSerializerOptions);
    }

    private bool TryLoadPrevConfig(out AppSettings appSettings)
    {
        // If this is the first install of this version, then we should load the base settings file from the previous version.
        appSettings = null;

        var unknownVersion = new Version(0, 0, 0, 0);

        // Get list of files that are appsettings_%version% and their versions
        var availableConfigVersions = Directory
            .GetFiles(SettingsDirectory, SettingsFileTemplate, SearchOption.TopDirectoryOnly)
            .Select(f =>
                {
                    var versionAsString = Path.GetFileNameWithoutExtension(f).Substring(SettingsFileTemplate.IndexOf('*'));
                    return !Version.TryParse(versionAsString, out var version) ? unknownVersion : version;
                })
            .Where(v => v > unknownVersion && v <= CurrentAssemblyVersion)
            .OrderByDescending(v => v);

        var result = false;
        if (availableConfigVersions.Any())
            foreach (var version in availableConfigVersions)
                try
                {
                    appSettings = LoadSettingsFromFile(Path.Combine(SettingsDirectory, SettingsFileTemplate.Replace("*", version.ToString())));
                    result = true;
                    _logger.LogInformation("The settings file of the version {version} used as a base settings file.", version);
                    break;
                }
                catch
                {
                }

        return result;
    }

    /// <summary>
    /// ExtensionData holds the JSON keys that matched no property. Each one is logged with its
    /// section name, and the method returns true if there was any.
    /// </summary>
    private bool CheckMissingProperties(string sectionName, JsonBase jbase)
    {
        var result = false;

        if (jbase.ExtensionData.Count > 0)
        {
            foreach (var key in jbase.ExtensionData.Keys)
            {
                _logger.LogWarning("Missing class property that exists in JSON settings: {sectionName} -> {key} : {ExtensionDataKey}", sectionName, key, jbase.ExtensionData[key]);
            }

            result = true;
        }

        return result;
    }

    /// <summary>
    /// Walks, by reflection, the public properties whose type's direct base class is named
    /// JsonBase, starting from this object when no argument is given. It logs unmatched keys in
    /// each section and recurses into subsections. Only the checks on the object passed in decide
    /// the return value.
    /// </summary>
    private bool CheckSettingsSection(object jbase = null)
    {
        var result = false;
        var defaultObject = this;

        jbase = jbase ?? defaultObject;
        var objectType = jbase.GetType();

        var properties = objectType
            .GetProperties()
            .Where(t => t.PropertyType.BaseType.Name == nameof(JsonBase))
            .ToList();

        foreach (var property in properties)
        {
            if (property.GetValue(jbase) is JsonBase jsonBase)
            {
                if (CheckMissingProperties(property.Name, jsonBase))
                    result = true;

                // Go deeper through sections/subsections
                CheckSettingsSection(jsonBase);
            }
        }

        return result;
    }

    private void SaveSettings()
    {
        lock (_locker)
        {
            try
            {
                // Blank ExtensionData entity properties not to save it to the settings file
                Settings.ExtensionData = null;
                var json = JsonSerializer.Serialize(Settings, _jsonSerializerOptions);
                File.WriteAllText(SettingsFilePath, json);
            }
            catch (Exception ex)
            {
                // A failed write is logged and not rethrown, so callers, including debounced ones,
                // never see the failure.
                _logger.LogError(ex, "Failed to save settings.");
            }
        }
    }
}
