/*
 * Declares the asynchronous request surface of the agent: feature toggles, definition updates,
 * exclusions, configuration, quarantine, ransom-protect backups, detections, scans, schedules,
 * licensing, logging and diagnostics. Each call takes a CancellationToken and returns a Tpservices
 * message, most often Response. Only the parameterless GetExclusionsAsync overload lets the token
 * default. MonitorActivityAsync yields ActivityEvent values as an async stream instead of one
 * result. Through IConnection the agent is disposable and raises ConnectionFailed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Serilog.Events;
using Tpservices;

namespace MELVINIX.ThreatProtection.Interfaces
{
    public interface IAgent : IConnection
    {
        Task<Response> StopAgentAsync(CancellationToken token);
        Task<Response> ToggleFeatureAsync(FeatureType featureType, bool enabled, CancellationToken token);

        /// <summary>
        /// Start Virus and threat definition Update.
        /// </summary>
        Task<Response> StartUpdateAsync(CancellationToken token);

        /// <summary>
        /// Abort Virus and threat definition Update.
        /// </summary>
        Task<Response> StopUpdateAsync(CancellationToken token);

        /// <summary>
        /// Paths travel as ExcludedPaths. ExcludeAsync and RemoveExclusionsAsync take either an
        /// ExclusionsList or an ExcludeReportIdRequest, and the report-id overloads return
        /// ExcludeReportIdResponse instead of Response.
        /// </summary>
        Task<Response> ExcludePathsAsync(ExcludedPaths paths, CancellationToken token);
        Task<Response> ExcludeAsync(ExclusionsList list, CancellationToken token);
        Task<ExcludeReportIdResponse> ExcludeAsync(ExcludeReportIdRequest request, CancellationToken token);
        Task<Response> RemoveExclusionsAsync(ExclusionsList list, CancellationToken token);
        Task<ExcludeReportIdResponse> RemoveExclusionsAsync(ExcludeReportIdRequest request, CancellationToken token);
        Task<Response> RemoveExcludedPathsAsync(ExcludedPaths paths, CancellationToken token);
        /// <summary>
        /// The overload without an ExcludeType returns an ExclusionsList, while the ExcludeType
        /// overload returns ExcludedPaths for the given type.
        /// </summary>
        Task<ExclusionsList> GetExclusionsAsync(CancellationToken token = default);
        Task<ExcludedPaths> GetExclusionsAsync(ExcludeType type, CancellationToken token);
        Task<Configurations> GetConfigurationAsync(CancellationToken token);
        Task<Response> SetConfigurationAsync(Configurations configurations, CancellationToken token);
        /// <summary>
        /// This member is an IAsyncEnumerable and is consumed with await foreach, not awaited once
        /// like the others.
        /// </summary>
        IAsyncEnumerable<ActivityEvent> MonitorActivityAsync(CancellationToken token);
        /// <summary>
        /// Quarantine items and detected items are requested in pages, by a uint index and a uint
        /// count.
        /// </summary>
        Task<EnumerateResult> GetQuarantineItemsAsync(uint index, uint count, CancellationToken token);
        Task<Response> DeleteQuarantineAsync(string[] quarantineIds, CancellationToken token);
        /// <summary>
        /// Restores a single quarantine id with flags for overwriting an existing file, deleting
        /// after restore and excluding it, plus a restorePath.
        /// </summary>
        Task<Response> RestoreQuarantineAsync(string quarantineId, bool overwriteIfExist, bool deleteAfterRestore, string restorePath, bool exclude, CancellationToken token);
        Task<Response> RestoreRansomProtectBackupAsync(string groupId, CancellationToken token);
        Task<BackedUpFileList> ListRansomProtectBackupsAsync(CancellationToken token);
        Task<DetectionList> GetDetectedItemsAsync(uint index, uint count, CancellationToken token);
        /// <summary>
        /// The scan summary takes a long start timestamp and a uint interval, while scan history is
        /// paged with signed int limit and offset.
        /// </summary>
        Task<ScanSummary> GetScanSummaryAsync(long startTimestamp, uint interval, CancellationToken token);
        Task<ScanHistoryList> GetScanHistoryAsync(int limit, int offset, CancellationToken token);
        Task<DetectionList> GetScanDetectionsAsync(string scanId, CancellationToken token);

        Task<LicenseState> GetLicenseAsync(CancellationToken token);
        /// <summary>
        /// Setting the license takes an isLicensed flag, a double duration and an accessToken. Both
        /// license calls return a LicenseState.
        /// </summary>
        Task<LicenseState> SetLicenseAsync(bool isLicensed, double duration, string accessToken, CancellationToken token);

        Task<Response> ClearDetectionListAsync(ClearDetectionRequest request, CancellationToken token);
        Task<Response> ClearScanSummaryAsync(CancellationToken token);
        Task<Response> ClearQuarantineAsync(CancellationToken token);
        /// <summary>
        /// Takes a Serilog LogEventLevel, the same parameter that IService.SetLogConfigurationAsync
        /// takes.
        /// </summary>
        Task<Response> SetLogConfigurationAsync(LogEventLevel logLevel, CancellationToken token);

        /// <summary>
        /// Has the same signature as IService.GetDiagnosticsInformationAsync, with clearCrash sent
        /// along with the query.
        /// </summary>
        Task<QueryDiagnosticsResponse> GetDiagnosticsInformationAsync(bool clearCrash, CancellationToken token);

        /// <summary>
        /// A scan is created from a ScanCreateRequest and stopped by its ScanId. Scheduled scans
        /// are added one ScheduledScan per call and removed by ScheduledScanId.
        /// </summary>
        Task<ScanCreateResponse> ScanCreateAsync(ScanCreateRequest request, CancellationToken token);
        Task<Response> ScanStopAsync(ScanId scanId, CancellationToken token);

        Task<ScheduledScanList> GetScheduledScansAsync(CancellationToken token);
        Task<Response> ScheduleScansAsync(ScheduledScan request, CancellationToken token);
        Task<Response> RemoveScheduledScanAsync(ScheduledScanId id, CancellationToken token);
        Task<ScheduledScanInfo> GetScheduledScanInfoAsync(CancellationToken token);
    }
}
