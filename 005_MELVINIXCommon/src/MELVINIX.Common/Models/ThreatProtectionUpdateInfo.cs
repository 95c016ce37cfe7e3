namespace MELVINIX.Common.Models;

/// <summary>
/// Result of a threat protection update check.
/// </summary>
public class ThreatProtectionUpdateInfo : IProductContext
{
  public bool UpdateAvailable { get; private init; }

  public string DownloadUrl { get; private init; }

  public string AssociatedMelvinixVersion { get; private init; }

  public static ThreatProtectionUpdateInfo NoUpdate() => new();

  public static ThreatProtectionUpdateInfo UpdateAvailableWith(string downloadUrl, string associatedMelvinixVersion) =>
    new() { UpdateAvailable = true, DownloadUrl = downloadUrl, AssociatedMelvinixVersion = associatedMelvinixVersion };
}
