namespace MELVINIX.Core.Modules.ThreatProtection.Models;

/// <summary>
/// Values 0 to 7 match DeviceScanTagType member for member.
/// </summary>
public enum ScanType
{
    None = 0,
    Quick = 1,
    Full = 2,            // All the files on the computer
    Folder = 3,         // Specific directory
    File = 4,           // Single file
    Manual = 5,         // manual scan
    Scheduled = 6,      // scheduled scan
    ActiveProtection = 7
}
