/*
 * Receives notifications through one method per kind. NotifyActivityEvent takes any IActivity. The
 * next group takes one typed model each for web, download, file, network, quarantine, ATC,
 * exploit, ransomware and adware detections. The last group reports scans, blocked counts,
 * definition status, agent status, cleared quarantine or history, URL scan errors, antivirus
 * reports, scan activity and errors. IActivity.Handle receives an instance of this interface.
 */
using MELVINIX.ThreatProtection.Activities;

namespace MELVINIX.ThreatProtection.Interfaces
{
    public interface IEventNotifier
    {
        void NotifyActivityEvent(IActivity activity);

        void NotifyWebMalwareDetected(WebMalware notification);
        void NotifyFileDownloadBlocked(FileBlockedDownload notification);
        void NotifyFileMalwareDetected(FileMalware notification);
        void NotifyNetworkAttackDetected(NetworkAttack notification);
        void NotifyFileQuarantined(FileQuarantine notification);
        void NotifyAtcDetected(AtcDetection notification);
        void NotifyExploitDetected(Exploit notification);
        void NotifyRansomwareDetected(Ransomware notification);
        void NotifyAdwareDetected(Adware notification);

        /// <summary>
        /// Takes two ScanResult arrays, the overall results first and today's results second.
        /// </summary>
        void NotifyScanReport(ScanResult[] overallScanResults, ScanResult[] todayScanResults);
        void NotifyProtectionBlockedCounts(ProtectionBlockedCounts counts);
        void NotifyDefinitionUpdateStatus(DefinitionStatus status);
        void NotifyAgentStatusChange(AgentStatusActivity agentStatus);
        void NotifyQuarantineCleared(QuarantineCleared quarantineClear);
        void NotifyHistoryCleared(HistoryCleared historyCleared);
        void NotifyUrlScanError(UrlScanError urlScanError);
        void NotifyAntivirusDetectionReport(AntivirusDetectionReport antivirusConflict);
        void NotifyScanActivity(ScanActivity scanActivity);
        void NotifyErrorActivity(ErrorActivity errorActivity);
    }
}
