/*
 * Gathers excerpts from the bundle log and the MSI log together with the failing error code, and
 * renders them as one text block that is capped at 200,000 characters.
 */
namespace MELVINIX.Common.Installation;

public sealed class InstallerLogContext
{
    private const int MaxSentryExtraDataSize = 200000;
    
    public string? BundleLogContext { get; set; }
    public string? MsiLogContext { get; set; }
    public int ErrorCode { get; set; }
    public DateTime Timestamp { get; set; }
    public string? BundleLogFileName { get; set; }
    public string? MsiLogFileName { get; set; }
    public bool HasContext => !string.IsNullOrEmpty(BundleLogContext) || !string.IsNullOrEmpty(MsiLogContext);
    
    public string ToSentryExtraData()
    {
        var builder = new System.Text.StringBuilder();
        // Prints the code in hex and in decimal. For example, 255 gives "0xFF (255)" and -1 gives
        // "0xFFFFFFFF (-1)".
        builder.AppendLine($"Error Code: 0x{ErrorCode:X} ({ErrorCode})");
        // The UTC label is fixed text and Timestamp is not converted, so the caller must assign a
        // UTC time.
        builder.AppendLine($"Parsed At: {Timestamp:yyyy-MM-dd HH:mm:ss} UTC");
        builder.AppendLine();
        
        AppendLog(builder, BundleLogFileName, BundleLogContext);
        AppendLog(builder, MsiLogFileName, MsiLogContext);
        
        var result = builder.ToString();
        
        if (result.Length > MaxSentryExtraDataSize)
        {
            // Truncate at a newline boundary to avoid cutting mid-line
            var truncatePoint = result.LastIndexOf('\n', MaxSentryExtraDataSize);
            // If no newline exists before the limit, the text is cut hard at 200,000 characters.
            // Either way, the appended marker pushes the result slightly past the limit.
            if (truncatePoint == -1)
                truncatePoint = MaxSentryExtraDataSize;
            result = result.Substring(0, truncatePoint) + 
                     "\n\n[... TRUNCATED: Combined output exceeded 200KB safety limit ...]";
        }
            
        return result;
    }
    
    /// <summary>
    /// Appends a log section to the builder if the log content is not empty.
    /// </summary>
    private static void AppendLog(System.Text.StringBuilder builder, string? fileName, string? context)
    {
        // A null or whitespace-only log adds nothing at all, and a file header is written only
        // when a file name is given.
        if (string.IsNullOrWhiteSpace(context))
            return;
            
        if (!string.IsNullOrWhiteSpace(fileName))
            builder.AppendLine($"[Source: {fileName}]");
            
        builder.AppendLine(context);
        builder.AppendLine();
    }
}
