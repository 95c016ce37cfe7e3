/*
 * Names the Service and Agent subsystems, with Unspecified as the zero default.
 */
namespace MELVINIX.ThreatProtection.Enums
{
    public enum ThreatProtectionSubsystems
    {
        Unspecified = 0,
        Service,
        Agent
    }
}
