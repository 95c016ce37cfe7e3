/*
 * Whether the scan dialog schedules a scan or starts one.
 */
namespace MELVINIX.Core.Modules.ThreatProtection.Models;

public enum AddScheduledScanDialogMode
{
    ScheduleScan,
    StartScan
}
