#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Tpservices {

#region Enums
/// <summary>
///Aggregation of possible object kinds for protobuf.
/// </summary>
public enum ObjectKind {
  /// <summary>
  ///File object kind.
  /// </summary>
  [pbr::OriginalName("File")] File = 0,
  /// <summary>
  ///Process object kind.
  /// </summary>
  [pbr::OriginalName("Process")] Process = 1,
  /// <summary>
  ///Report object kind.
  /// </summary>
  [pbr::OriginalName("Report")] Report = 2,
  /// <summary>
  ///Package object kind.
  /// </summary>
  [pbr::OriginalName("Package")] Package = 3,
  /// <summary>
  ///Permissions object kind.
  /// </summary>
  [pbr::OriginalName("Permissions")] Permissions = 4,
  /// <summary>
  ///Schedule object kind.
  /// </summary>
  [pbr::OriginalName("Schedule")] Schedule = 5,
  /// <summary>
  ///ScheduleScan object kind (LegacyScan).
  /// </summary>
  [pbr::OriginalName("ScheduleScan")] ScheduleScan = 6,
  /// <summary>
  ///Version object kind.
  /// </summary>
  [pbr::OriginalName("Version")] Version = 7,
  /// <summary>
  ///Item object kind.
  /// </summary>
  [pbr::OriginalName("Item")] Item = 8,
  /// <summary>
  ///System object kind.
  /// </summary>
  [pbr::OriginalName("System")] System = 9,
  /// <summary>
  ///Web object kind.
  /// </summary>
  [pbr::OriginalName("Web")] Web = 10,
  /// <summary>
  ///Network object kind.
  /// </summary>
  [pbr::OriginalName("Network")] Network = 12,
  /// <summary>
  ///Folder object kind.
  /// </summary>
  [pbr::OriginalName("Folder")] Folder = 13,
  /// <summary>
  ///Adware object kind.
  /// </summary>
  [pbr::OriginalName("Adware")] Adware = 14,
  /// <summary>
  ///FileSha256 object kind (FileSha256Malware).
  /// </summary>
  [pbr::OriginalName("FileSha256")] FileSha256 = 15,
  /// <summary>
  ///Agent object kind.
  /// </summary>
  [pbr::OriginalName("Agent")] Agent = 16,
  /// <summary>
  ///Unknown object kind (ObjUnknown).
  /// </summary>
  [pbr::OriginalName("Unknown")] Unknown = 17,
  /// <summary>
  ///WebContent object kind (ObjWebContent).
  /// </summary>
  [pbr::OriginalName("WebContent")] WebContent = 18,
  /// <summary>
  ///Url object kind.
  /// </summary>
  [pbr::OriginalName("Url")] Url = 19,
  /// <summary>
  ///Http object kind.
  /// </summary>
  [pbr::OriginalName("Http")] Http = 20,
  /// <summary>
  ///Https object kind.
  /// </summary>
  [pbr::OriginalName("Https")] Https = 21,
  /// <summary>
  ///Registry key object kind.
  /// </summary>
  [pbr::OriginalName("RegistryKey")] RegistryKey = 22,
  /// <summary>
  ///IP Address object kind.
  /// </summary>
  [pbr::OriginalName("IpAddress")] IpAddress = 23,
}

/// <summary>
///Outcome of various actions
/// </summary>
public enum Outcome {
  /// <summary>
  ///Succeeded outcome
  /// </summary>
  [pbr::OriginalName("Succeeded")] Succeeded = 0,
  /// <summary>
  ///Failed outcome
  /// </summary>
  [pbr::OriginalName("Failed")] Failed = 1,
  /// <summary>
  ///Blocked outcome
  /// </summary>
  [pbr::OriginalName("Blocked")] Blocked = 2,
  /// <summary>
  ///Allowed outcome
  /// </summary>
  [pbr::OriginalName("Allowed")] Allowed = 3,
  /// <summary>
  ///ThreatDetected outcome
  /// </summary>
  [pbr::OriginalName("ThreatDetected")] ThreatDetected = 4,
  /// <summary>
  ///Canceled outcome
  /// </summary>
  [pbr::OriginalName("Canceled")] Canceled = 5,
  /// <summary>
  ///None outcome
  /// </summary>
  [pbr::OriginalName("None")] None = 6,
  /// <summary>
  ///Enabled outcome
  /// </summary>
  [pbr::OriginalName("Enabled")] Enabled = 7,
  /// <summary>
  ///Disabled outcome
  /// </summary>
  [pbr::OriginalName("Disabled")] Disabled = 8,
  /// <summary>
  ///Deleted outcome
  /// </summary>
  [pbr::OriginalName("Deleted")] Deleted = 9,
  /// <summary>
  ///Quarantined outcome
  /// </summary>
  [pbr::OriginalName("Quarantined")] Quarantined = 10,
}

/// <summary>
///AgentStatusEnum defines all possible results of  GetStatus method.
/// </summary>
public enum AgentStatusEnum {
  /// <summary>
  ///Not running.
  /// </summary>
  [pbr::OriginalName("NotRunning")] NotRunning = 0,
  /// <summary>
  ///Initializing.
  /// </summary>
  [pbr::OriginalName("Initializing")] Initializing = 1,
  /// <summary>
  ///Running.
  /// </summary>
  [pbr::OriginalName("Running")] Running = 2,
  /// <summary>
  ///Drivers not ready.
  /// </summary>
  [pbr::OriginalName("DriversNotReady")] DriversNotReady = 3,
  /// <summary>
  ///Initialization error.
  /// </summary>
  [pbr::OriginalName("InitializationError")] InitializationError = 4,
  /// <summary>
  ///Loaded license is invalid.
  /// </summary>
  [pbr::OriginalName("LicenseInvalid")] LicenseInvalid = 5,
  /// <summary>
  ///No agent features enabled.
  /// </summary>
  [pbr::OriginalName("NoFeaturesEnabled")] NoFeaturesEnabled = 6,
}

/// <summary>
///Agent responses error codes.
/// </summary>
public enum AgentErrorCodes {
  /// <summary>
  ///None error.
  /// </summary>
  [pbr::OriginalName("AgentNone")] AgentNone = 0,
  /// <summary>
  ///Sdk Failure.
  /// </summary>
  [pbr::OriginalName("AgentSdkFailure")] AgentSdkFailure = 1,
  /// <summary>
  ///Configuration failure.
  /// </summary>
  [pbr::OriginalName("AgentConfigurationFailure")] AgentConfigurationFailure = 2,
  /// <summary>
  ///Connection failure.
  /// </summary>
  [pbr::OriginalName("AgentConnectionFailure")] AgentConnectionFailure = 3,
  /// <summary>
  ///File system failure.
  /// </summary>
  [pbr::OriginalName("AgentFileSystemFailure")] AgentFileSystemFailure = 4,
  /// <summary>
  ///Virus and threat definition update failure.
  /// </summary>
  [pbr::OriginalName("AgentUpdateFailure")] AgentUpdateFailure = 5,
  /// <summary>
  ///Virus and threat definition failure.
  /// </summary>
  [pbr::OriginalName("AgentDefinitionFailure")] AgentDefinitionFailure = 6,
  /// <summary>
  ///Unknown failure.
  /// </summary>
  [pbr::OriginalName("AgentUnknownFailure")] AgentUnknownFailure = 7,
  /// <summary>
  ///Maximum agent restarts reached.
  /// </summary>
  [pbr::OriginalName("AgentMaxRestartsReached")] AgentMaxRestartsReached = 8,
  /// <summary>
  ///No agent features enabled.
  /// </summary>
  [pbr::OriginalName("AgentNoFeaturesEnabled")] AgentNoFeaturesEnabled = 9,
}

/// <summary>
///Possible response codes
/// </summary>
public enum ResponseCodes {
  /// <summary>
  ///Success.
  /// </summary>
  [pbr::OriginalName("Success")] Success = 0,
  /// <summary>
  ///Fail.
  /// </summary>
  [pbr::OriginalName("Fail")] Fail = 1,
  /// <summary>
  ///Maximum limit reached.
  /// </summary>
  [pbr::OriginalName("LimitReached")] LimitReached = 2,
  /// <summary>
  ///One or more scheduled scans rejected.
  /// </summary>
  [pbr::OriginalName("Rejected")] Rejected = 3,
}

/// <summary>
///AtcAction defines possible suspicious functionality detected: exploit, malware, etc.
/// </summary>
public enum AtcAction {
  /// <summary>
  ///Suspicious process was allowed to execute.
  /// </summary>
  [pbr::OriginalName("AtcAllow")] AtcAllow = 0,
  /// <summary>
  ///Suspicious process was isolated and closed.
  /// </summary>
  [pbr::OriginalName("AtcKill")] AtcKill = 1,
  /// <summary>
  ///Suspicious process was disinfected.
  /// </summary>
  [pbr::OriginalName("AtcDisinfect")] AtcDisinfect = 2,
}

/// <summary>
///RansomProtectDetectionType defines possible technologies of  ransomware detection.
/// </summary>
public enum RansomProtectDetectionType {
  /// <summary>
  ///Ransomware group of malicious processes is detected locally.
  /// </summary>
  [pbr::OriginalName("RansomProtectLocal")] RansomProtectLocal = 0,
  /// <summary>
  ///Ransomware group of malicious processes is detected using cloud.
  /// </summary>
  [pbr::OriginalName("RansomProtectRemote")] RansomProtectRemote = 1,
}

/// <summary>
///RansomProtectAction defines possible malware monitor actions in relation to Ransomware malware.
/// </summary>
public enum RansomProtectAction {
  /// <summary>
  ///Kill malicious process.
  /// </summary>
  [pbr::OriginalName("RansomProtectKill")] RansomProtectKill = 0,
  /// <summary>
  ///Do nothing with the malicious process.
  /// </summary>
  [pbr::OriginalName("RansomProtectNone")] RansomProtectNone = 1,
}

/// <summary>
///ExploitAction defines possible exploit monitor actions in relation to a process with malicious activity.
/// </summary>
public enum ExploitAction {
  /// <summary>
  ///Ignore - process with malicious activity no action is performed.
  /// </summary>
  [pbr::OriginalName("ExploitIgnore")] ExploitIgnore = 0,
  /// <summary>
  ///Kill - process with malicious activity shall be killed.
  /// </summary>
  [pbr::OriginalName("ExploitKill")] ExploitKill = 1,
  /// <summary>
  ///BLock - process with malicious activity shall be blocked
  /// </summary>
  [pbr::OriginalName("ExploitBlock")] ExploitBlock = 2,
}

/// <summary>
///DisinfectStage enumerates all the possible disinfect attempt moments.
/// </summary>
public enum DisinfectStage {
  /// <summary>
  ///Disinfect during detection.
  /// </summary>
  [pbr::OriginalName("DisinfectOnDetection")] DisinfectOnDetection = 0,
  /// <summary>
  ///Disinfect at the end of the suspicious process life.
  /// </summary>
  [pbr::OriginalName("DisinfectOnEndDisinfect")] DisinfectOnEndDisinfect = 1,
  /// <summary>
  ///Disinfect before suspicious process injection.
  /// </summary>
  [pbr::OriginalName("DisinfectOnInject")] DisinfectOnInject = 2,
}

/// <summary>
///DisinfectResult lists all the possible disinfect result types.
/// </summary>
public enum DisinfectResult {
  /// <summary>
  ///Disinfect not started.
  /// </summary>
  [pbr::OriginalName("DisinfectNotStarted")] DisinfectNotStarted = 0,
  /// <summary>
  ///Disinfect afterexecute API successful.
  /// </summary>
  [pbr::OriginalName("DisinfectSuccess")] DisinfectSuccess = 1,
  /// <summary>
  ///Disinfect afterexecute API successful but reboot is required.
  /// </summary>
  [pbr::OriginalName("DisinfectRebootRequired")] DisinfectRebootRequired = 2,
  /// <summary>
  ///Disinfect given scenario disabled.
  /// </summary>
  [pbr::OriginalName("DisinfectDisabled")] DisinfectDisabled = 3,
  /// <summary>
  ///Disinfect afterexecute API failed.
  /// </summary>
  [pbr::OriginalName("DisinfectFailed")] DisinfectFailed = 4,
}

/// <summary>
///Defines the possible Scan file actions.
/// </summary>
public enum ScanFileAction {
  /// <summary>
  ///Scan file action unspecified
  /// </summary>
  [pbr::OriginalName("ScanFileActionUnspecified")] Unspecified = 0,
  /// <summary>
  ///Scan - disinfect only.
  /// </summary>
  [pbr::OriginalName("ScanDisinfectOnly")] ScanDisinfectOnly = 1,
  /// <summary>
  ///Scan - after disinfection, delete.
  /// </summary>
  [pbr::OriginalName("ScanDisinfectOrDelete")] ScanDisinfectOrDelete = 2,
  /// <summary>
  ///Scan - delete.
  /// </summary>
  [pbr::OriginalName("ScanDelete")] ScanDelete = 3,
  /// <summary>
  ///Scan - move to quarantine
  /// </summary>
  [pbr::OriginalName("ScanMoveToQuarantine")] ScanMoveToQuarantine = 4,
  /// <summary>
  ///Scan - bypass this malware in current scan process and all of the future scans.
  /// </summary>
  [pbr::OriginalName("ScanIgnore")] ScanIgnore = 5,
  /// <summary>
  ///Scan - deny the file execution.
  /// </summary>
  [pbr::OriginalName("ScanDeny")] ScanDeny = 6,
}

/// <summary>
///Defines the possible Threat/Virus definition update statuses.
/// </summary>
public enum ThreatDefUpdateStatus {
  /// <summary>
  ///Indicates an IDLE status (no update is running).
  /// </summary>
  [pbr::OriginalName("UpdateIdle")] UpdateIdle = 0,
  /// <summary>
  ///Indicates RUNNING status.
  /// </summary>
  [pbr::OriginalName("UpdateRunning")] UpdateRunning = 1,
  /// <summary>
  ///Indicates an successful completion status.
  /// </summary>
  [pbr::OriginalName("UpdateSuccess")] UpdateSuccess = 2,
  /// <summary>
  ///Indicates an unsuccessful status.
  /// </summary>
  [pbr::OriginalName("UpdateFailed")] UpdateFailed = 3,
  /// <summary>
  ///Indicates a CANCELED status.
  /// </summary>
  [pbr::OriginalName("UpdateCancelled")] UpdateCancelled = 4,
}

/// <summary>
///Possible telemetry definition statuses.
/// </summary>
public enum ThreatDefinitionVersionStatus {
  /// <summary>
  ///Unknown status.
  /// </summary>
  [pbr::OriginalName("VersionUnknown")] VersionUnknown = 0,
  /// <summary>
  ///Up to date.
  /// </summary>
  [pbr::OriginalName("UpToDate")] UpToDate = 1,
  /// <summary>
  ///Outdated.
  /// </summary>
  [pbr::OriginalName("Outdated")] Outdated = 2,
}

/// <summary>
///Feature types which might be enabled/disabled.
/// </summary>
public enum FeatureType {
  /// <summary>
  ///Enable/disable active protection (real time protection).
  /// </summary>
  [pbr::OriginalName("ActiveProtection")] ActiveProtection = 0,
  /// <summary>
  ///Application update.
  /// </summary>
  [pbr::OriginalName("AppUpdate")] AppUpdate = 1,
  /// <summary>
  ///Virus and threats definition update.
  /// </summary>
  [pbr::OriginalName("DefUpdate")] DefUpdate = 2,
  /// <summary>
  ///System scanning.
  /// </summary>
  [pbr::OriginalName("SystemScan")] SystemScan = 3,
  /// <summary>
  ///Web protection.
  /// </summary>
  [pbr::OriginalName("WebProtection")] WebProtection = 4,
  /// <summary>
  ///Advanced threat protection (ATC).
  /// </summary>
  [pbr::OriginalName("Atc")] Atc = 5,
  /// <summary>
  ///Exploit detection.
  /// </summary>
  [pbr::OriginalName("ExploitDetection")] ExploitDetection = 6,
  /// <summary>
  ///Ransom protect.
  /// </summary>
  [pbr::OriginalName("RansomProtect")] RansomProtect = 7,
  /// <summary>
  ///Scheduled scanning.
  /// </summary>
  [pbr::OriginalName("ScheduledScanning")] ScheduledScanning = 8,
}

/// <summary>
///Defines possible scan types.
/// </summary>
public enum ScanType {
  /// <summary>
  ///Quick scan.
  /// </summary>
  [pbr::OriginalName("Quick")] Quick = 0,
  /// <summary>
  ///Full scan.
  /// </summary>
  [pbr::OriginalName("Full")] Full = 1,
  /// <summary>
  ///Custom scan.
  /// </summary>
  [pbr::OriginalName("Custom")] Custom = 2,
  /// <summary>
  ///Scan type unknown.
  /// </summary>
  [pbr::OriginalName("ScanTypeUnknown")] Unknown = 3,
}

/// <summary>
///Defines origin of a scan.
/// </summary>
public enum ScanOrigin {
  /// <summary>
  ///On demand scan.
  /// </summary>
  [pbr::OriginalName("OnDemand")] OnDemand = 0,
  /// <summary>
  ///Scheduled scan.
  /// </summary>
  [pbr::OriginalName("Scheduled")] Scheduled = 1,
}

/// <summary>
///Possible result codes of a scanned file
/// </summary>
public enum ScanResultCode {
  /// <summary>
  ///File is clean.
  /// </summary>
  [pbr::OriginalName("ScanClean")] ScanClean = 0,
  /// <summary>
  ///File is infected.
  /// </summary>
  [pbr::OriginalName("ScanInfected")] ScanInfected = 1,
  /// <summary>
  ///File is suspicious.
  /// </summary>
  [pbr::OriginalName("ScanSuspicious")] ScanSuspicious = 2,
  /// <summary>
  ///File is disinfected
  /// </summary>
  [pbr::OriginalName("ScanDisinfected")] ScanDisinfected = 3,
  /// <summary>
  ///File is deleted
  /// </summary>
  [pbr::OriginalName("ScanDeleted")] ScanDeleted = 4,
  /// <summary>
  ///File is moved to quarantine
  /// </summary>
  [pbr::OriginalName("ScanMovedToQuarantine")] ScanMovedToQuarantine = 5,
  /// <summary>
  ///File will be deleted on restart
  /// </summary>
  [pbr::OriginalName("ScanDeletedOnReboot")] ScanDeletedOnReboot = 6,
  /// <summary>
  ///File will be moved on restart
  /// </summary>
  [pbr::OriginalName("ScanMovedOnReboot")] ScanMovedOnReboot = 7,
  /// <summary>
  ///Scan failed
  /// </summary>
  [pbr::OriginalName("ScanFailed")] ScanFailed = 8,
  /// <summary>
  ///File is password protected
  /// </summary>
  [pbr::OriginalName("ScanPasswordProtected")] ScanPasswordProtected = 9,
  /// <summary>
  ///Update of Threat definition was failed, so scan could not be performed
  /// </summary>
  [pbr::OriginalName("ScanUpdateFailed")] ScanUpdateFailed = 10,
}

/// <summary>
///Possible scheduled scan states.
/// </summary>
public enum ScheduledScanState {
  /// <summary>
  ///Pending
  /// </summary>
  [pbr::OriginalName("ScheduledScanPending")] ScheduledScanPending = 0,
  /// <summary>
  ///Running
  /// </summary>
  [pbr::OriginalName("ScheduledScanRunning")] ScheduledScanRunning = 1,
  /// <summary>
  ///Complete
  /// </summary>
  [pbr::OriginalName("ScheduledScanComplete")] ScheduledScanComplete = 3,
}

/// <summary>
///Defines the different stages for Scheduled Scan.
/// </summary>
public enum ScheduledScanStage {
  /// <summary>
  ///Initializing
  /// </summary>
  [pbr::OriginalName("ScheduledScanInitializing")] ScheduledScanInitializing = 0,
  /// <summary>
  ///System Scan
  /// </summary>
  [pbr::OriginalName("ScheduledScanSystem")] ScheduledScanSystem = 1,
  /// <summary>
  ///Filesystem
  /// </summary>
  [pbr::OriginalName("ScheduledScanFilesystem")] ScheduledScanFilesystem = 2,
}

/// <summary>
///Defines possible weekdays.
/// </summary>
public enum ScheduleDay {
  /// <summary>
  ///Sunday.
  /// </summary>
  [pbr::OriginalName("ScheduleSunday")] ScheduleSunday = 0,
  /// <summary>
  ///Monday.
  /// </summary>
  [pbr::OriginalName("ScheduleMonday")] ScheduleMonday = 1,
  /// <summary>
  ///Tuesday.
  /// </summary>
  [pbr::OriginalName("ScheduleTuesday")] ScheduleTuesday = 2,
  /// <summary>
  ///Wednesday.
  /// </summary>
  [pbr::OriginalName("ScheduleWednesday")] ScheduleWednesday = 3,
  /// <summary>
  ///Thursday.
  /// </summary>
  [pbr::OriginalName("ScheduleThursday")] ScheduleThursday = 4,
  /// <summary>
  ///Friday.
  /// </summary>
  [pbr::OriginalName("ScheduleFriday")] ScheduleFriday = 5,
  /// <summary>
  ///Saturday.
  /// </summary>
  [pbr::OriginalName("ScheduleSaturday")] ScheduleSaturday = 6,
}

/// <summary>
///Paranoid levels enumeration (cloud scanning side).
/// </summary>
public enum ParanoidLevel {
  /// <summary>
  ///Paranoid level off
  /// </summary>
  [pbr::OriginalName("ParanoidOff")] ParanoidOff = 0,
  /// <summary>
  ///Low paranoid level
  /// </summary>
  [pbr::OriginalName("ParanoidLow")] ParanoidLow = 1,
  /// <summary>
  ///Medium paranoid level
  /// </summary>
  [pbr::OriginalName("ParanoidMedium")] ParanoidMedium = 2,
  /// <summary>
  ///Hard paranoid level
  /// </summary>
  [pbr::OriginalName("ParanoidHigh")] ParanoidHigh = 3,
}

#endregion

}

#endregion
