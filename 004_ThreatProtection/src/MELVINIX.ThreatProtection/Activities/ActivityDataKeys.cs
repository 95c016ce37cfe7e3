namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Keys of <see cref="Tpservices.ActivityEvent"/>.Data (and of <see cref="Tpservices.Detection"/>.AdditionalDetails),
    /// shared by ActivityFactory and whoever sends the events. Values are strings; numbers in invariant
    /// culture, enum values by their C# name, times in Unix seconds (as <see cref="Tpservices.ActivityEvent"/>.At).
    /// <para>Which activity an event becomes (first match wins; observer = Observer.Kind, target = Target.Kind):</para>
    /// <list type="bullet">
    /// <item>AgentOp + data agentStatus → AgentStatusActivity; AgentOp + target Package → AntivirusDetectionReport</item>
    /// <item>DefUpdateOp → DefinitionStatus</item>
    /// <item>ActivityOp + target Report → ScanResult[] (data overall, today); ActivityOp + target Item → ProtectionBlockedCounts</item>
    /// <item>QuarantineOp + action Cleanup → QuarantineCleared; HistoryOp + action Cleanup → HistoryCleared</item>
    /// <item>AtcOp → AtcDetection; ExploitOp → Exploit; RansomProtectOp → Ransomware (target.Id = process path)</item>
    /// <item>target File + (action Quarantined or outcome Quarantined) → FileQuarantine (target.Id = file path)</item>
    /// <item>WebOp + outcome Failed → UrlScanError (target.Id = URL)</item>
    /// <item>WebOp + target File → FileBlockedDownload; WebOp + target Adware → Adware; WebOp + other target → WebMalware</item>
    /// <item>NetworkOp → NetworkAttack (target.Id = remote address)</item>
    /// <item>AP/ScanOp/SchScanOp + target File → FileMalware (observer AP = active protection)</item>
    /// <item>ScanOp/SchScanOp + other target → ScanActivity (action Started/Scan/Resumed/Paused = in progress,
    /// Completed, Cancelled/Stopping = stopped, Failed, Skipped)</item>
    /// <item>any other event with action Failed or outcome Failed → ErrorActivity (source.Id = reporting component)</item>
    /// </list>
    /// </summary>
    public static class ActivityDataKeys
    {
        /// <summary>JSON array of [category, name] pairs, e.g. [["Virus","EICAR-Test-File"]].</summary>
        public const string Threats = "threats";

        /// <summary>SHA-256 of the file or process image.</summary>
        public const string Sha256 = "sha256";

        /// <summary>Agent report id of a detection (used for exclusions by report id).</summary>
        public const string ReportId = "reportId";

        /// <summary>Quarantine item id (FileQuarantine).</summary>
        public const string QuarantineId = "quarantineId";

        /// <summary>Command line of the culprit process (AtcDetection, Exploit, Ransomware).</summary>
        public const string CommandLine = "commandLine";

        /// <summary>JSON array of backed-up files {"id","groupid","file_path","size"} (Ransomware).</summary>
        public const string BackedUpFiles = "backedUpFiles";

        /// <summary>Scan id (ScanActivity).</summary>
        public const string ScanId = "scanId";

        /// <summary>Tpservices.ScanType name: Quick, Full or Custom (ScanActivity).</summary>
        public const string ScanType = "scanType";

        /// <summary>Files scanned so far (ScanActivity).</summary>
        public const string ScannedCount = "scannedCount";

        /// <summary>Detections so far (ScanActivity).</summary>
        public const string DetectedCount = "detectedCount";

        /// <summary>Percent done, 0-100 (ScanActivity, DefinitionStatus).</summary>
        public const string Progress = "progress";

        /// <summary>"true" when a reboot is needed to finish disinfection (ScanActivity).</summary>
        public const string RebootRequired = "rebootRequired";

        /// <summary>Tpservices.ThreatDefUpdateStatus name (DefinitionStatus).</summary>
        public const string UpdateStatus = "updateStatus";

        /// <summary>Tpservices.ThreatDefinitionVersionStatus name (DefinitionStatus).</summary>
        public const string VersionStatus = "versionStatus";

        /// <summary>Tpservices.AgentStatusEnum name (AgentStatusActivity).</summary>
        public const string AgentStatus = "agentStatus";

        /// <summary>Tpservices.AgentErrorCodes name (AgentStatusActivity).</summary>
        public const string ErrorCode = "errorCode";

        /// <summary>Agent-internal error number (AgentStatusActivity).</summary>
        public const string InternalErrorCode = "internalErrorCode";

        /// <summary>JSON array of {"observer","kind","scanCount","blockCount"} (observer: ActivityEvent.Types.ObserverKind
        /// name, kind: ObjectKind name): all-time counts (ScanResult report).</summary>
        public const string Overall = "overall";

        /// <summary>Same shape as <see cref="Overall"/>, today's counts.</summary>
        public const string Today = "today";

        /// <summary>Threats blocked by device scans (ProtectionBlockedCounts).</summary>
        public const string DeviceProtectionBlocked = "deviceProtectionBlocked";

        /// <summary>Threats blocked by active protection (ProtectionBlockedCounts).</summary>
        public const string ActiveProtectionBlocked = "activeProtectionBlocked";

        /// <summary>Items older than this (Unix seconds) were removed (QuarantineCleared, HistoryCleared).</summary>
        public const string ExpiredTimestamp = "expiredTimestamp";

        /// <summary>HTTP status code of the failed URL check (UrlScanError).</summary>
        public const string StatusCode = "statusCode";

        /// <summary>Status text of the failed URL check (UrlScanError).</summary>
        public const string Status = "status";

        /// <summary>JSON array of names of other antivirus products found (AntivirusDetectionReport).</summary>
        public const string AntivirusProducts = "antivirusProducts";

        /// <summary>Error text (ErrorActivity).</summary>
        public const string Error = "error";

        /// <summary>Exception text (ErrorActivity).</summary>
        public const string Exception = "exception";

        /// <summary>How many times the error occurred (ErrorActivity).</summary>
        public const string Count = "count";

        /// <summary>JSON array of recent log lines (ErrorActivity).</summary>
        public const string RecentLogs = "recentLogs";
    }
}
