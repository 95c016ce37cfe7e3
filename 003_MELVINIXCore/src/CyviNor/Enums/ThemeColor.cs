namespace CyviNor.Enums;

/// <summary>
/// Represents the color theme preference used in the app.
/// </summary>
public enum ThemeColor
{
    /// <summary>
    /// Specifies the dark color theme preference.
    /// </summary>
    Dark = 1,

    /// <summary>
    /// Specifies the light color theme preference.
    /// </summary>
    Light = 2
}
