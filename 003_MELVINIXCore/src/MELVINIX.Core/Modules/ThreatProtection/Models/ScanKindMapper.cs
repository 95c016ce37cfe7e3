using TpScanKind = MELVINIX.ThreatProtection.Enums.ScanKind;
using TpScanType = Tpservices.ScanType;

namespace MELVINIX.Core.Modules.ThreatProtection.Models;

/// <summary>
/// Maps the client <see cref="ScanType"/> to the agent scan type and to the library's scan kind.
/// </summary>
public static class ScanKindMapper
{
    /// <summary>
    /// Maps a client <see cref="ScanType"/> to its agent counterpart.
    /// </summary>
    public static TpScanType MapClientScanTypeToAgentScanType(ScanType type) => type switch
    {
        ScanType.Quick => TpScanType.Quick,
        ScanType.Full => TpScanType.Full,
        ScanType.Folder => TpScanType.Custom,
        _ => TpScanType.Quick,
    };

    /// <summary>
    /// Maps a client scan <see cref="ScanType"/> to the library's <see cref="TpScanKind"/>.
    /// </summary>
    public static TpScanKind MapClientScanTypeToScanKind(ScanType type) => type switch
    {
        ScanType.Quick => TpScanKind.Quick,
        ScanType.Full => TpScanKind.Full,
        ScanType.Folder => TpScanKind.Custom,
        _ => TpScanKind.Quick,
    };
}
