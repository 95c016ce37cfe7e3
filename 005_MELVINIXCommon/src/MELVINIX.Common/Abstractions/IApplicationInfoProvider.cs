namespace MELVINIX.Common.Abstractions;

/// <summary>
/// Provides core application metadata abstraction
/// </summary>
/// <remarks>
/// Implementations should handle platform-specific logic for directory naming
/// and threat protection application identification.
/// </remarks>
public interface IApplicationInfoProvider
{
    /// <summary>
    /// Gets the official product name for UI display and branding
    /// </summary>
    string ApplicationName { get; }
    /// <summary>
    /// Gets the filesystem-safe directory name for installation paths (no spaces, platform-appropriate)
    /// </summary>
    string AppDirectoryName { get; }

    /// <summary>
    /// Gets the company/vendor responsible for the application
    /// </summary>
    string Company { get; }
    /// <summary>
    /// Gets the application display name used for threat protection listings
    /// </summary>
    string ThreatProtectionAppName { get; }
}
