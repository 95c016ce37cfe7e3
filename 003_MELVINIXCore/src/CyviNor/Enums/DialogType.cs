namespace CyviNor.Enums;

/// <summary>
/// Selects the button layout and closing behavior; CloseOnly is 0, the default.
/// </summary>
public enum DialogType
{
    /// <summary>
    /// Dialog with Close button only.
    /// </summary>
    CloseOnly,

    /// <summary>
    /// Dialog with Primary and Secondary button.
    /// </summary>
    Confirmation,

    /// <summary>
    /// Dialog with Close button only. Or with primary and close button or with secondary button.
    /// Dialog auto closes based on result selected.
    /// </summary>
    SelfClosableOrCloseOnly
}
