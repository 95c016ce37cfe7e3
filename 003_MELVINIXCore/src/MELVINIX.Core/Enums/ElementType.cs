/*
 * Element kinds with explicit values; None is zero, the default.
 */
namespace MELVINIX.Core.Enums;

public enum ElementType
{
    None = 0,
    Menu = 1,
    TabItem = 2
}
