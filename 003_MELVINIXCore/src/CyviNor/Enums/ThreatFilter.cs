/*
 * Threat categories to filter by, with None as the zero default.
 */
namespace CyviNor.Enums;

public enum ThreatFilter
{
    None,
    AdsAndTrackers,
    MaliciousDownloads,
    MaliciousLinks,
    NetworkAttacks,
    Processes,
}
