/*
 * Holds AppSettings with its file path and text; Save debounces by default.
 */
using CyviNor.Settings;

namespace CyviNor.Services;

public interface IAppSettingsManager
{
    AppSettings Settings { get; }
    string SettingsFilePath { get; }
    string SettingsDataString { get; }
    void Save(bool debounce = true);
}
