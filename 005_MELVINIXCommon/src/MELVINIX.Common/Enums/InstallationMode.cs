/*
 * Selects silent or normal installation; Silent is zero and therefore the default value.
 */
namespace MELVINIX.Common.Enums;

public enum InstallationMode
{
    Silent,
    Normal
}
