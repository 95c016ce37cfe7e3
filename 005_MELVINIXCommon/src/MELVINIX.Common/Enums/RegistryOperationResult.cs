/*
 * Outcome of a registry operation; Deleted is zero and therefore the default value.
 */
namespace MELVINIX.Common.Enums;

public enum RegistryOperationResult
{
    Deleted,
    KeyNotFound,
    InvalidPath,
    Failed
}
