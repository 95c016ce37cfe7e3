namespace MELVINIX.Common.Enums;

/// <summary>
/// Undefined is 0, so a status never set reads as Undefined.
/// </summary>
public enum VersionCheckStatus
{
    Undefined = 0,            // Default/unknown state
    Outdated = 1,             // Installed version is older than available version
    NewerVersionInstalled = 2, // Installed version is newer than available version
    AlreadyUpToDate = 3       // Installed version matches latest available version
}
