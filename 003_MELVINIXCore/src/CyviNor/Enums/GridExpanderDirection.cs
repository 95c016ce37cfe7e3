/*
 * Expansion direction for a grid expander, with None as zero.
 */
namespace CyviNor.Enums;

public enum GridExpanderDirection
{
    None,
    Right,
    Left
}
