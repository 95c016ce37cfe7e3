/*
 * Label for a scan history tag, chosen from the scan type. The tag stores either a localization
 * key, a literal text, or both (a key plus the folder name).
 */
using System;
using MELVINIX.Assets;

namespace MELVINIX.Core.Modules.ThreatProtection.Models;

public class DeviceScanTag
{
    public DeviceScanTag()
    {

    }
    /// <summary>
    /// The parameterless constructor leaves Type, LabelKey and LabelText unset; only this overload
    /// runs MapLabel.
    /// </summary>
    public DeviceScanTag(ScanType type, string? fileOrFolderName = null)
    {
        this.Type = type;
        var (key, text) = MapLabel(type, fileOrFolderName);
        this.LabelKey = key;
        this.LabelText = text;
    }

    public ScanType Type { get; set; }
    /// <summary>
    /// Localized key
    /// </summary>
    public string? LabelKey { get; set; }
    public string? LabelText { get; set; }

    /// <summary>
    /// Quick, Full, Manual, Scheduled and ActiveProtection give a key with null text. Folder gives
    /// the FolderScan key plus the folder name. File and any other type give no key and use the
    /// name as literal text, which is null when no name was passed.
    /// </summary>
    private static (string? LabelKey, string LabelText) MapLabel(ScanType type, string? fileOrFolderName) => type switch
    {
        ScanType.Quick => (nameof(Strings.QuickScan), null!),
        ScanType.Full => (nameof(Strings.FullScan), null!),
        ScanType.Manual => (nameof(Strings.Manual), null!),
        ScanType.Scheduled => (nameof(Strings.Scheduled), null!),
        ScanType.ActiveProtection => (nameof(Strings.ActiveProtection), null!),
        ScanType.Folder => (nameof(Strings.FolderScan), fileOrFolderName!),
        ScanType.File => (null, fileOrFolderName!),
        _ => (null, fileOrFolderName!),
    };
}
