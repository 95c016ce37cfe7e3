/*
 * Describes an operating system version range by its Min and Max bounds.
 */
namespace MELVINIX.Updates.Interfaces;

public interface IOSVersion {
    Version Min { get; }
    Version Max { get; }
}
