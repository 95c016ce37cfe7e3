/*
 * Scan tag kinds that share ScanType's names and numbers, from None to ActiveProtection.
 */
namespace MELVINIX.Core.Modules.ThreatProtection.Models;

public enum DeviceScanTagType
{
    None = 0,
    Quick = 1,
    Full = 2,
    Folder = 3,
    File = 4,
    Manual = 5,
    Scheduled = 6,
    ActiveProtection = 7
}
