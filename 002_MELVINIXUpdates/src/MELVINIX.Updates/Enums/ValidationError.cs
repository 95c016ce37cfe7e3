/*
 * Lists validation error kinds; only an unsupported operating system is defined.
 */
namespace MELVINIX.Updates.Enums;

public enum ValidationError {
    UnsupportedOperatingSystem
}
