/*
 * Plain data holder for one day's protection counters, keyed by a Date string. It keeps pairs of
 * blocked and scanned totals for ad and tracker filtering, active protection files, web links,
 * HTTP and HTTPS traffic, and processes, files and registry items for manual and scheduled scans.
 * Every counter is a long starting at zero; NetworkActivityBlocked has no scanned counterpart.
 */
namespace MELVINIX.Core.Model;

public class DailyScanStatistics
{
    /// <summary>
    /// The parameterless constructor leaves Date null and every counter at zero.
    /// </summary>
    public DailyScanStatistics()
    {
    }

    /// <summary>
    /// The date text is stored as given; its format is not checked here.
    /// </summary>
    public DailyScanStatistics(string date)
    {
        Date = date;
    }

    public string Date { get; set; }

    public long AdsTrackersBlocked { get; set; }

    public long AdsTrackersScanned { get; set; }

    public long FilesBlockedByActiveProtection { get; set; }

    public long FilesScannedByActiveProtection { get; set; }

    public long WebLinksBlocked { get; set; }

    public long WebLinksScanned { get; set; }

    public long NetworkActivityBlocked { get; set; }

    public long HttpBlocked { get; set; }

    public long HttpScanned { get; set; }

    public long HttpsBlocked { get; set; }

    public long HttpsScanned { get; set; }

    public long ProcessesBlockedByAdvanceThreatControl { get; set; }

    public long ProcessesScannedByAdvanceThreatControl { get; set; }

    public long ProcessesBlockedByAntiExploit { get; set; }

    public long ProcessesScannedByAntiExploit { get; set; }

    public long ProcessesBlockedByAntiRansom { get; set; }

    public long ProcessesScannedByAntiRansom { get; set; }

    public long ProcessesBlockedByManualScan { get; set; }

    public long ProcessesScannedByManualScan { get; set; }

    public long FilesBlockedByManualScan { get; set; }

    public long FilesScannedByManualScan { get; set; }

    public long RegistryBlockedByManualScan { get; set; }

    public long RegistryScannedByManualScan { get; set; }

    public long ProcessesBlockedByScheduledScan { get; set; }

    public long ProcessesScannedByScheduledScan { get; set; }

    public long FilesBlockedByScheduledScan { get; set; }

    public long FilesScannedByScheduledScan { get; set; }

    public long RegistryBlockedByScheduledScan { get; set; }

    public long RegistryScannedByScheduledScan { get; set; }
}
