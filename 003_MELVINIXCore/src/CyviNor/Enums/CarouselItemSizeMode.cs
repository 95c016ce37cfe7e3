namespace CyviNor.Enums;

/// <summary>
/// SameAsHost is 0, the default when no mode is set.
/// </summary>
public enum CarouselItemSizeMode
{
    /// <summary>
    /// This mode applies host's size to the item.
    /// </summary>
    SameAsHost,
    /// <summary>
    /// This mode known item's size
    /// </summary>
    Unique
}
