using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MELVINIX.Common.Installation;

/// <summary>
/// Parses WiX bundle and MSI installer log files to extract error context.
/// </summary>
public sealed class InstallerLogParser
{
    private readonly ILogger? _logger;

    /// <summary>
    /// Maximum age of log files to consider (1 hour)
    /// </summary>
    private static readonly TimeSpan MaxLogAge = TimeSpan.FromHours(1);

    /// <summary>
    /// Maximum acceptable age for installation start time (24 hours)
    /// Prevents using unreasonably old installation times for filtering
    /// </summary>
    private static readonly TimeSpan MaxInstallationAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Contexts to extract before error line
    /// </summary>
    private const int LinesBeforeError = 30;

    /// <summary>
    /// Contexts to extract after error line
    /// </summary>
    private const int LinesAfterError = 10;

    /// <summary>
    /// Maximum log file size to parse (5MB)
    /// </summary>
    private const long MaxLogSizeBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Maximum combined length of bundle + MSI log contexts (15KB per context type)
    /// </summary>
    private const int MaxCombinedContextLength = 15000;

    /// <summary>
    /// Maximum number of recent log files to process per type (DoS protection)
    /// </summary>
    private const int MaxRecentLogFiles = 10;

    /// <summary>
    /// Regex pattern for WiX bundle error lines
    /// </summary>
    private static readonly Regex BundleErrorPattern = new(@"e\d{3}:\s*Error\s+(0x[0-9A-Fa-f]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Regex pattern for MSI error indicators
    /// </summary>
    private static readonly Regex MsiErrorPattern = new(@"(Return\s+value\s+3|Installation\s+failed|Rollback|error|failed)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Regex pattern for user profile paths (redacts username)
    /// Matches: \Users\username\, C:\Users\username\, etc.
    /// </summary>
    private static readonly Regex UserPathPattern = new(@"(C:\\Users\\)[^\\]+\\", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Regex pattern for any user profile directory path
    /// Matches: \Users\username\Desktop, \Users\username\Documents, etc.
    /// </summary>
    private static readonly Regex UserProfilePattern = new(@"(\\Users\\)[^\\]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Regex pattern for domain\username or computername\username FORMAT (MS WindowsIdentity.Name style)
    /// Matches: REDMOND\jsmith, CORP\john.doe, DESKTOP-ABC123\admin
    /// IMPORTANT: Excludes file paths like "Temp\hsperfdata" by requiring the first part to:
    /// - Start with a letter
    /// - Not be a drive letter (not followed by :)
    /// - Be preceded by a word boundary
    /// </summary>
    private static readonly Regex DomainUserPattern = new(@"\b(?![A-Z]:)[A-Za-z][A-Za-z0-9_-]*\\[A-Za-z0-9_-]+\b", RegexOptions.Compiled);

    /// <summary>
    /// Regex pattern for email addresses
    /// Matches: john.doe@company.com, user@example.org
    /// </summary>
    private static readonly Regex EmailPattern = new(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Z|a-z]{2,}\b", RegexOptions.Compiled);

    /// <summary>
    /// Regex pattern for UNC computer names
    /// Matches: \\COMPUTER-NAME\path, \\SERVER01\share
    /// </summary>
    private static readonly Regex UncPathPattern = new(@"\\\\[A-Za-z0-9_-]+\\", RegexOptions.Compiled);

    /// <summary>
    /// Initializes a new instance of InstallerLogParser.
    /// </summary>
    /// <param name="loggerProvider">Logger provider to create logger instance</param>
    public InstallerLogParser(ILoggerProvider loggerProvider)
    {
        _logger = loggerProvider?.CreateLogger(nameof(InstallerLogParser));
    }

    /// <summary>
    /// Parses installer logs from a directory to find error context.
    /// </summary>
    /// <param name="exitCode">The installation exit code</param>
    /// <param name="logFilePrefix">Expected log file prefix (non-null, non-empty)</param>
    /// <param name="logDirectory">Directory containing logs (defaults to Temp)</param>
    /// <param name="installationStartTime">Optional. Time when installation started. Used to filter out old logs and cleanroom verification logs.</param>
    /// <returns>Log context with error information, or null if no errors found</returns>
    public InstallerLogContext? ParseLogsForError(int exitCode, string logFilePrefix, string? logDirectory = null, DateTime? installationStartTime = null)
    {
        try
        {
            // SECURITY: Validate log file prefix parameter (CWE-20: Input Validation)
            if (string.IsNullOrWhiteSpace(logFilePrefix))
            {
                // This is thrown inside the outer try, so it is caught below. An invalid prefix
                // therefore ends as a logged warning and a null result, not an exception to the
                // caller.
                throw new ArgumentException("Log file prefix cannot be null, empty, or whitespace", nameof(logFilePrefix));
            }

            // Determine search directory
            var searchDir = logDirectory ?? Path.GetTempPath();

            // Validate installation start time with range checking (CWE-20)
            if (installationStartTime.HasValue)
            {
                // Pre-calculate time once to avoid multiple DateTime.UtcNow calls
                var now = DateTime.UtcNow;

                // Reject if start time is in the future (impossible scenario)
                if (installationStartTime.Value > now)
                {
                    _logger?.LogWarning(
                        "Installation start time {StartTime} is in the future, ignoring time filter",
                        installationStartTime.Value);
                    // A null start time makes FindRecentLogFiles fall back to the one-hour
                    // MaxLogAge window.
                    installationStartTime = null;
                }
                // Reject if start time is older than MaxInstallationAge (defensive, prevents extremely stale filtering)
                else if (installationStartTime.Value < now - MaxInstallationAge)
                {
                    _logger?.LogWarning(
                        "Installation start time {StartTime} is more than 24 hours old, ignoring time filter",
                        installationStartTime.Value);
                    installationStartTime = null;
                }
            }

            _logger?.LogDebug(
                "Searching for installer logs with prefix '{Prefix}' in {Directory} (StartTime: {StartTime})",
                logFilePrefix,
                searchDir,
                installationStartTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "N/A");

            // Calculate time filter with buffer: installationStartTime - 1 minute
            // This buffer ensures we capture logs written before DateTime.UtcNow was captured (race condition buffer)
            DateTime? timeFilterStart = installationStartTime?.AddMinutes(-1);

            // Find recent log files matching the expected pattern
            var logFiles = FindRecentLogFiles(searchDir, logFilePrefix + "*.log", timeFilterStart);

            _logger?.LogInformation(
                "Found {CandidateCount} candidate log file(s) matching pattern '{Pattern}' (before filtering)",
                logFiles.Count,
                logFilePrefix + "*.log");

            foreach (var file in logFiles)
            {
                var fileName = Path.GetFileName(file);
                var fileInfo = new FileInfo(file);
                // With no logger, the null-conditional call skips evaluating its arguments, so
                // fileInfo.Length is read only when logging is active.
                _logger?.LogDebug("Candidate: {FileName} (Size: {Size} bytes, Modified: {Modified:yyyy-MM-dd HH:mm:ss} UTC)",
                    fileName, fileInfo.Length, fileInfo.LastWriteTimeUtc);
            }

            // Exclude cleanroom verification logs (they would pollute error context)
            var filteredLogFiles = logFiles
                .Where(f => !f.EndsWith(".cleanroom.log", StringComparison.OrdinalIgnoreCase))
                .ToList();

            var excludedCleanroom = logFiles.Except(filteredLogFiles).ToList();
            if (excludedCleanroom.Count > 0)
            {
                _logger?.LogInformation(
                    "Excluded {ExcludedCount} .cleanroom.log file(s): {Files}",
                    excludedCleanroom.Count,
                    string.Join(", ", excludedCleanroom.Select(Path.GetFileName)));
            }

            // Separate by type - bundle logs vs MSI logs
            var bundleLogFiles = filteredLogFiles
                .Where(f => !f.Contains("_MainPackage_", StringComparison.OrdinalIgnoreCase))
                .ToList();
            var msiLogFiles = filteredLogFiles
                .Where(f => f.Contains("_MainPackage_", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (bundleLogFiles.Count == 0 && msiLogFiles.Count == 0)
            {
                _logger?.LogWarning(
                    "No installer log files remain after filtering in {Directory}",
                    searchDir);
                return null;
            }

            _logger?.LogInformation(
                "Processing {BundleCount} bundle log(s) and {MsiCount} MSI log(s)",
                bundleLogFiles.Count,
                msiLogFiles.Count);

            if (bundleLogFiles.Count > 0)
            {
                _logger?.LogInformation(
                    "Bundle logs to process: {BundleFiles}",
                    string.Join(", ", bundleLogFiles.Select(Path.GetFileName)));
            }

            if (msiLogFiles.Count > 0)
            {
                _logger?.LogInformation(
                    "MSI logs to process: {MsiFiles}",
                    string.Join(", ", msiLogFiles.Select(Path.GetFileName)));
            }

            // Create context with timestamp
            var context = new InstallerLogContext
            {
                ErrorCode = exitCode,
                Timestamp = DateTime.UtcNow
            };

            // Process bundle logs - extract error context from ALL bundle logs
            var bundleContexts = new List<string>();
            var bundleFileNames = new List<string>();

            foreach (var logFile in bundleLogFiles)
            {
                // Both extractors catch their own failures and return null, so one unreadable or
                // oversized file is skipped without stopping the others.
                var bundleContext = ExtractBundleErrorContext(logFile);
                if (!string.IsNullOrEmpty(bundleContext))
                {
                    bundleContexts.Add(bundleContext);
                    bundleFileNames.Add(Path.GetFileName(logFile));
                    _logger?.LogDebug(
                        "Extracted bundle log context from {File}",
                        Path.GetFileName(logFile));
                }
            }

            // Combine all bundle log contexts with file attribution
            if (bundleContexts.Count > 0)
            {
                // Files are separated by 80 '=' characters. Ranges within one bundle file use 80
                // '-' characters.
                context.BundleLogContext = string.Join("\n\n" + new string('=', 80) + "\n\n", bundleContexts);
                context.BundleLogFileName = string.Join(", ", bundleFileNames);

                // Truncate if needed
                if (context.BundleLogContext.Length > MaxCombinedContextLength)
                {
                    _logger?.LogWarning(
                        "Bundle log context exceeds maximum length ({Length} > {MaxLength}), truncating at line boundary",
                        context.BundleLogContext.Length,
                        MaxCombinedContextLength);

                    // The marker is appended after truncation, so the final length can exceed
                    // MaxCombinedContextLength, which counts characters. BundleLogFileName still
                    // lists every file, even ones whose text was cut off.
                    context.BundleLogContext = TruncateAtLineBoundary(context.BundleLogContext, MaxCombinedContextLength) + "\n\n[... TRUNCATED: Bundle log context exceeded 15KB limit ...]";
                }
            }

            // Process MSI logs - extract error context from ALL MSI logs
            var msiContexts = new List<string>();
            var msiFileNames = new List<string>();

            foreach (var logFile in msiLogFiles)
            {
                var msiContext = ExtractMsiErrorContext(logFile);
                if (!string.IsNullOrEmpty(msiContext))
                {
                    msiContexts.Add(msiContext);
                    msiFileNames.Add(Path.GetFileName(logFile));
                    _logger?.LogDebug(
                        "Extracted MSI log context from {File}",
                        Path.GetFileName(logFile));
                }
            }

            // Combine all MSI log contexts with file attribution
            if (msiContexts.Count > 0)
            {
                context.MsiLogContext = string.Join("\n\n" + new string('=', 80) + "\n\n", msiContexts);
                context.MsiLogFileName = string.Join(", ", msiFileNames);

                // Truncate if needed
                if (context.MsiLogContext.Length > MaxCombinedContextLength)
                {
                    _logger?.LogWarning(
                        "MSI log context exceeds maximum length ({Length} > {MaxLength}), truncating at line boundary",
                        context.MsiLogContext.Length,
                        MaxCombinedContextLength);

                    // As with bundle logs, the appended marker can take the length past the
                    // 15000-character limit.
                    context.MsiLogContext = TruncateAtLineBoundary(context.MsiLogContext, MaxCombinedContextLength) + "\n\n[... TRUNCATED: MSI log context exceeded 15KB limit ...]";
                }
            }

            if (!context.HasContext)
            {
                _logger?.LogDebug("No error context found in any log files");
                return null;
            }

            _logger?.LogInformation(
                "Successfully extracted installer log context from {BundleCount} bundle log(s) and {MsiCount} MSI log(s)",
                bundleContexts.Count,
                msiContexts.Count);

            return context;
        }
        catch (Exception ex)
        {
            // Every failure in this method, including an invalid prefix, ends here as null.
            _logger?.LogWarning(ex, "Failed to parse installer logs for error code {ErrorCode}", exitCode);
            return null;
        }
    }

    /// <summary>
    /// Extracts error context from a WiX bundle log file.
    /// Finds ALL error patterns and extracts context around each one (all unique contexts).
    /// Returns combined context from all errors found.
    /// </summary>
    /// <returns>Concatenated log lines without truncation (max 15KB enforced by caller)</returns>
    private string? ExtractBundleErrorContext(string logFile)
    {
        try
        {
            // Check file size to prevent excessive memory usage
            var fileInfo = new FileInfo(logFile);
            if (fileInfo.Length > MaxLogSizeBytes)
            {
                _logger?.LogDebug(
                    "Skipping large bundle log file: {File} ({Size} bytes)",
                    logFile, fileInfo.Length);
                return null;
            }

            // File.ReadAllLines still honours a byte order mark, so a bundle log with a UTF-16 BOM
            // is decoded by that BOM rather than as UTF-8.
            string[] lines = File.ReadAllLines(logFile, Encoding.UTF8);

            // Find ALL lines with error code pattern
            var errorLineIndices = new List<int>();
            for (int i = 0; i < lines.Length; i++)
            {
                if (BundleErrorPattern.IsMatch(lines[i]))
                {
                    errorLineIndices.Add(i);
                }
            }

            if (errorLineIndices.Count == 0)
            {
                return null;
            }

            _logger?.LogDebug("Found {Count} error line(s) in {File}", errorLineIndices.Count, Path.GetFileName(logFile));

            // Extract context around each error and deduplicate ranges
            var contexts = new List<string>();
            int lastEnd = -1;

            // Error indices ascend, so each range starts after the previous one ends. Example:
            // errors at 40 and 45 give 10..50, then 51..55. The error at 45 falls inside the first
            // range and gets no [ERROR_LINE] marker, because each range marks only its own error
            // index.
            foreach (int errorLineIndex in errorLineIndices)
            {
                int startIndex = Math.Max(0, errorLineIndex - LinesBeforeError);
                int endIndex = Math.Min(lines.Length - 1, errorLineIndex + LinesAfterError);

                // Start after the last extracted range; skip this range if it lies within it
                if (startIndex <= lastEnd)
                {
                    startIndex = lastEnd + 1;
                }

                // endIndex never decreases, so a range is skipped only when it ends exactly where
                // the last one did. For example, two errors near the end of the file both clamp to
                // the last line.
                if (startIndex > endIndex)
                {
                    continue;
                }

                var context = ExtractAndSanitizeContextRange(lines, startIndex, endIndex, errorLineIndex, "Bundle Log");
                contexts.Add(context);

                lastEnd = endIndex;
            }

            if (contexts.Count == 0)
            {
                return null;
            }

            var combined = string.Join("\n\n" + new string('-', 80) + "\n\n", contexts);
            _logger?.LogDebug("Extracted {Count} unique error context(s) from bundle log: {File}", contexts.Count, Path.GetFileName(logFile));

            return combined;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to parse bundle log file: {File}", logFile);
            return null;
        }
    }

    /// <summary>
    /// Extracts error context from an MSI log file.
    /// </summary>
    /// <returns>Concatenated log lines without truncation (max 15KB enforced by caller)</returns>
    private string? ExtractMsiErrorContext(string logFile)
    {
        try
        {
            // Check file size to prevent excessive memory usage
            var fileInfo = new FileInfo(logFile);
            if (fileInfo.Length > MaxLogSizeBytes)
            {
                _logger?.LogDebug(
                    "Skipping large MSI log file: {File} ({Size} bytes)",
                    logFile, fileInfo.Length);
                return null;
            }

            // MSI logs are typically UTF-16 LE - try Unicode first, fall back to UTF-8
            string[] lines;
            try
            {
                // Read with explicit Unicode (UTF-16 LE) encoding and BOM detection
                using (var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream, Encoding.Unicode, detectEncodingFromByteOrderMarks: true))
                {
                    var head = new byte[2];
                    int headRead = stream.Read(head, 0, 2);
                    // The reader has not buffered anything yet. Rewinding lets it see the BOM
                    // itself instead of starting mid-file.
                    stream.Position = 0;
                    // These accept a UTF-16 LE byte order mark, a UTF-16 BE byte order mark (the
                    // reader's BOM detection then switches to big-endian), or a zero second byte,
                    // which is what UTF-16 LE without a BOM gives for an ASCII first character.
                    // Files shorter than 2 bytes go to the UTF-8 path.
                    if (headRead < 2 || !((head[0] == 0xFF && head[1] == 0xFE) || (head[0] == 0xFE && head[1] == 0xFF) || head[1] == 0))
                    {
                        // This is caught by the catch just below, which rereads the whole file as
                        // UTF-8.
                        throw new InvalidDataException("MSI log does not appear to be UTF-16 encoded");
                    }

                    var content = reader.ReadToEnd();
                    // Normalize line endings to handle Windows (\r\n), Unix (\n), and Mac classic (\r)
                    lines = content.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                    _logger?.LogDebug("Successfully read MSI log {File} using Unicode encoding", Path.GetFileName(logFile));
                }
            }
            catch (Exception ex)
            {
                // Fall back to UTF-8 if Unicode decoding fails
                _logger?.LogDebug(ex, "Failed to read MSI log {File} as Unicode, falling back to UTF-8", Path.GetFileName(logFile));
                // FileShare.ReadWrite lets the log be read while another process still holds it
                // open for writing.
                using (var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var content = reader.ReadToEnd();
                    // Normalize line endings to handle Windows (\r\n), Unix (\n), and Mac classic (\r)
                    lines = content.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                    _logger?.LogDebug("Successfully read MSI log {File} using UTF-8 encoding (fallback)", Path.GetFileName(logFile));
                }
            }

            // Find error indicators working backwards from end of file
            int errorLineIndex = -1;
            // The scan runs from the end, so the match closest to the end wins. Only one range is
            // ever taken from an MSI log.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                if (MsiErrorPattern.IsMatch(lines[i]))
                {
                    errorLineIndex = i;
                    break;
                }
            }

            // If no specific error found, use the last lines
            if (errorLineIndex == -1)
            {
                errorLineIndex = Math.Max(0, lines.Length - LinesAfterError - 1);
            }

            int startIndex = Math.Max(0, errorLineIndex - LinesBeforeError);
            int endIndex = Math.Min(lines.Length - 1, errorLineIndex + LinesAfterError);

            return ExtractAndSanitizeContextRange(lines, startIndex, endIndex, errorLineIndex, "MSI Log");
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to parse MSI log file: {File}", logFile);
            return null;
        }
    }


    /// <summary>
    /// Extracts and sanitizes a range of log lines with error marker.
    /// Centralized logic for PII sanitization and error line marking.
    /// </summary>
    /// <param name="lines">All log file lines</param>
    /// <param name="startIndex">Starting index for extraction (inclusive)</param>
    /// <param name="endIndex">Ending index for extraction (inclusive)</param>
    /// <param name="errorLineIndex">Line index containing the error (marked with [ERROR_LINE] prefix)</param>
    /// <param name="logType">Type of log for header formatting ("Bundle Log" or "MSI Log")</param>
    /// <returns>Sanitized log context with header and error marker</returns>
    private string ExtractAndSanitizeContextRange(string[] lines, int startIndex, int endIndex, int errorLineIndex, string logType)
    {
        // Defensive checks: validate array and indices
        if (lines == null || lines.Length == 0)
        {
            _logger?.LogWarning("ExtractAndSanitizeContextRange called with null or empty lines array");
            return string.Empty;
        }

        if (startIndex < 0 || startIndex >= lines.Length || endIndex < 0 || endIndex >= lines.Length || startIndex > endIndex)
        {
            _logger?.LogWarning(
                "ExtractAndSanitizeContextRange called with invalid indices: start={Start}, end={End}, arrayLength={Length}",
                startIndex, endIndex, lines.Length);
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"=== {logType} Context (lines {startIndex + 1}-{endIndex + 1}) ===");

        for (int i = startIndex; i <= endIndex; i++)
        {
            var line = lines[i];

            // Skip empty lines
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // SANITIZATION: Apply PII sanitization to log line
            var sanitizedLine = SanitizePii(line);

            // Mark the error line
            if (i == errorLineIndex)
            {
                sb.AppendLine($"[ERROR_LINE] {sanitizedLine}");
            }
            else
            {
                sb.AppendLine(sanitizedLine);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Truncates content at the nearest line boundary before exceeding maxLength.
    /// Ensures truncation never cuts log lines in half.
    /// </summary>
    /// <param name="content">Content to truncate</param>
    /// <param name="maxLength">Maximum allowed length</param>
    /// <returns>Truncated content ending at a line boundary</returns>
    private string TruncateAtLineBoundary(string content, int maxLength)
    {
        if (content.Length <= maxLength)
        {
            return content;
        }

        // Find the last newline before or at maxLength
        int lastNewlineIndex = content.LastIndexOf('\n', maxLength);

        // If no newline found before maxLength, use maxLength (shouldn't happen with reasonable content)
        if (lastNewlineIndex == -1)
        {
            // With no newline, the cut falls at exactly maxLength and can split a line.
            lastNewlineIndex = maxLength;
        }

        return content.Substring(0, lastNewlineIndex);
    }

    /// <summary>
    /// Redacts all user profile directory segments from any path.
    /// Example: C:\Users\john.doe\AppData\Local\Temp -> C:\Users\[USER]\AppData\Local\Temp
    /// Example: C:\Users\john.doe\OneDrive\Desktop\... -> C:\Users\[USER]\OneDrive\Desktop\...
    /// </summary>
    /// <param name="content">String that may contain user paths</param>
    /// <returns>Content with user paths redacted</returns>
    private static string RedactUserProfileSegments(string content)
    {
        // Pattern 1: C:\Users\username\ (drive letter + Users + specific user)
        content = UserPathPattern.Replace(content, "$1[USER]\\");

        // Pattern 2: \Users\username (just the Users + username part, for paths without drive letter)
        content = UserProfilePattern.Replace(content, @"$1[USER]");

        // Pattern 1 covers only drive C:. Pattern 2 then covers other drives, paths with no drive,
        // and a trailing user segment with no backslash, as in D:\Users\bob becoming
        // D:\Users\[USER]. Rerunning pattern 2 on pattern 1's output replaces [USER] with itself.
        return content;
    }

    /// <summary>
    /// Sanitizes a single user profile path for PII protection.
    /// Redacts usernames from Windows paths: C:\Users\john.doe\AppData\Local\Temp -> C:\Users\[USER]\AppData\Local\Temp
    /// </summary>
    /// <param name="path">File system path that may contain username</param>
    /// <returns>Sanitized path with username redacted, or original path if not a user profile path or input is null/empty</returns>
    public string SanitizeUserProfilePath(string path)
    {
        // Null, empty and whitespace-only input is returned unchanged.
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        path = RedactUserProfileSegments(path);

        // Also handle UNC paths to remote computers
        path = UncPathPattern.Replace(path, @"\\[COMPUTER]\");

        return path;
    }

    /// <summary>
    /// Sanitizes Personally Identifiable Information (PII) from log content.
    /// Redacts:
    /// - Usernames and user profile paths (C:\Users\username\ -> C:\Users\[USER]\)
    /// - Domain\username patterns (REDMOND\john -> [DOMAIN]\[USER])
    /// - Email addresses (john.doe@company.com -> [EMAIL])
    /// - Machine names and computer names (\\COMPUTER-NAME\path -> \\[COMPUTER]\path)
    /// </summary>
    /// <param name="content">Log line content to sanitize</param>
    /// <returns>Sanitized content with PII removed</returns>
    private string SanitizePii(string content)
    {
        // The caller never passes whitespace-only lines, but null and empty are returned unchanged
        // for other callers.
        if (string.IsNullOrEmpty(content))
        {
            return content;
        }

        // Redact username from Windows user profile and directory paths
        // Handles: C:\Users\john.doe\AppData\Local\Temp, C:\Users\jsmith\OneDrive\Desktop\file.txt, \Users\admin\Documents, etc.
        content = RedactUserProfileSegments(content);

        // Redact domain\username format (MS WindowsIdentity.Name style)
        // Matches: REDMOND\jsmith, CORP\john.doe, DESKTOP-ABC123\admin
        // Avoids an explicit Windows directory list; heuristic checks mimic domain/user policy
        content = DomainUserPattern.Replace(content, match =>
        {
            // Profile redaction runs first. Its [USER] output contains '[' and ']', which this
            // pattern's character classes exclude, so it is not matched again.
            var fullMatch = match.Value;
            int matchIndex = match.Index;

            // SECURITY: A match preceded by a backslash or forward slash is part of a path, not a domain\user value
            if (matchIndex > 0)
            {
                // content still holds the string being replaced, because the reassignment happens
                // only after Replace returns, so match.Index points into it correctly. This check
                // also leaves the SERVER\share part of a UNC path alone, so UncPathPattern below
                // can handle it.
                char charBeforeMatch = content[matchIndex - 1];
                if (charBeforeMatch == '\\' || charBeforeMatch == '/')
                {
                    // Preceded by path separator - not a valid domain\user format
                    return fullMatch;
                }
            }

            // Skip known system/service accounts and vendor names
            if (fullMatch.Contains("NT AUTHORITY", StringComparison.OrdinalIgnoreCase) ||
                fullMatch.Contains("SYSTEM", StringComparison.OrdinalIgnoreCase) ||
                fullMatch.Contains("CyviNor", StringComparison.OrdinalIgnoreCase) ||
                fullMatch.Contains("Package", StringComparison.OrdinalIgnoreCase))
            {
                // These are substring checks on either side of the backslash. Any match containing
                // one of these words anywhere is left unredacted.
                return fullMatch;
            }

            // Skip common Windows directories (case-insensitive heuristic check instead of explicit list)
            if (fullMatch.Contains("Windows", StringComparison.OrdinalIgnoreCase) ||
                fullMatch.Contains("Program", StringComparison.OrdinalIgnoreCase) ||
                fullMatch.Contains("System", StringComparison.OrdinalIgnoreCase) ||
                fullMatch.Contains("Temp", StringComparison.OrdinalIgnoreCase) ||
                fullMatch.Contains("Users", StringComparison.OrdinalIgnoreCase) ||
                fullMatch.Contains("Public", StringComparison.OrdinalIgnoreCase))
            {
                // The same substring rule applies here. For example, any value containing "Temp"
                // passes through unchanged.
                return fullMatch;
            }

            // This is likely a domain\username format
            return @"[DOMAIN]\[USER]";
        });

        // Redact email addresses (e.g., john.doe@company.com -> [EMAIL])
        content = EmailPattern.Replace(content, @"[EMAIL]");

        // Redact UNC computer names (e.g., \\COMPUTER-NAME\path -> \\[COMPUTER]\path)
        content = UncPathPattern.Replace(content, @"\\[COMPUTER]\");

        return content;
    }

    /// <summary>
    /// Finds recent log files matching a pattern in a directory.
    /// Returns files from the last MaxLogAge, and optionally filtered by installation start time.
    /// </summary>
    /// <param name="directory">Directory to search</param>
    /// <param name="pattern">File pattern (e.g., "msiexec-cyvinor_default.msi_*.log")</param>
    /// <param name="timeFilterStart">Optional. If specified, only return files modified after this time (overrides MaxLogAge).</param>
    /// <returns>List of log file paths, ordered by modification time (newest first)</returns>
    private List<string> FindRecentLogFiles(string directory, string pattern, DateTime? timeFilterStart = null)
    {
        try
        {
            // A missing directory yields an empty list, which makes the caller return null.
            if (!Directory.Exists(directory))
            {
                _logger?.LogDebug("Directory does not exist: {Directory}", directory);
                return new List<string>();
            }

            // Determine cutoff time
            DateTime cutoffTime;
            // The start time replaces the age window entirely. A start 20 hours ago admits files
            // up to about 20 hours old, bounded only by the 24-hour check in the caller.
            if (timeFilterStart.HasValue)
            {
                // Use installation start time instead of MaxLogAge
                cutoffTime = timeFilterStart.Value;
            }
            else
            {
                // Fall back to age-based filtering
                cutoffTime = DateTime.UtcNow - MaxLogAge;
            }

            _logger?.LogDebug(
                "Searching for files in {Directory} with pattern '{Pattern}' (cutoff time: {CutoffTime:yyyy-MM-dd HH:mm:ss} UTC)",
                directory, pattern, cutoffTime);

            var files = new List<(string Path, DateTime Modified)>();
            // allFiles is used only for the count in the debug message below.
            var allFiles = new List<(string Path, DateTime Modified, bool Included)>();

            foreach (var file in Directory.EnumerateFiles(directory, pattern))
            {
                // A file that cannot be inspected is skipped, so it does not abort the whole
                // enumeration.
                try
                {
                    var fileInfo = new FileInfo(file);

                    // Filter by time
                    bool included = fileInfo.LastWriteTimeUtc >= cutoffTime;
                    allFiles.Add((file, fileInfo.LastWriteTimeUtc, included));

                    if (included)
                    {
                        files.Add((file, fileInfo.LastWriteTimeUtc));
                    }
                    else
                    {
                        _logger?.LogDebug(
                            "Excluded by time filter: {FileName} (Modified: {Modified:yyyy-MM-dd HH:mm:ss} UTC, before cutoff)",
                            Path.GetFileName(file),
                            fileInfo.LastWriteTimeUtc);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Skipping file {File} due to access error", file);
                }
            }

            _logger?.LogDebug(
                "Found {TotalCount} file(s) matching pattern, {IncludedCount} passed time filter",
                allFiles.Count,
                files.Count);

            // Limit to MaxRecentLogFiles most recent files per type to prevent DoS from excessive log files
            var result = files
                .OrderByDescending(x => x.Modified)
                .Select(x => x.Path)
                .Take(MaxRecentLogFiles)
                .ToList();

            if (result.Count < files.Count)
            {
                _logger?.LogDebug(
                    "Limited results to {TakenCount} most recent file(s) (out of {TotalCount} available)",
                    result.Count,
                    files.Count);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Enumeration failures yield an empty list, not an exception.
            _logger?.LogWarning(ex, "Failed to find log files in {Directory} with pattern {Pattern}", directory, pattern);
            return new List<string>();
        }
    }
}
