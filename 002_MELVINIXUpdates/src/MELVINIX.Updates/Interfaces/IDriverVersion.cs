/*
 * Exposes named driver version strings plus a map from name to Version.
 */
namespace MELVINIX.Updates.Interfaces {
    public interface IDriverVersion {
        string OpenVPNTap { get; }
        string OpenVPNDco { get; }
        string Callout { get; }
        Dictionary<string, Version> Versions { get; }
    }
}
