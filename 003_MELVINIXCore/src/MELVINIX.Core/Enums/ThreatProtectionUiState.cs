/*
 * Threat protection UI phases: installing, updating and initializing; None is zero.
 */
namespace MELVINIX.Core.Enums;

public enum ThreatProtectionUiState
{
    None = 0,
    Installing = 1,
    Updating = 2,
    Initializing = 3,
}
