/*
 * Manual scan steps: intent marked or withdrawn, then started or stopped.
 */
namespace MELVINIX.Core.Modules.ThreatProtection.Models;

public enum ManualScanAction
{
    IntentMarked,
    IntentWithdrawn,
    Started,
    Stopped
}
