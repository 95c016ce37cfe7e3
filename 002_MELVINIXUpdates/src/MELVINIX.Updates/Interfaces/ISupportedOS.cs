/*
 * Lists the supported OS version ranges and a flag for always showing updates.
 */
namespace MELVINIX.Updates.Interfaces;

public interface ISupportedOS {
    bool AlwaysShowUpdate { get; }
    List<IOSVersion> Versions { get; }
}
