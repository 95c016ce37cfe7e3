namespace UILib.Utils.Interop.Enums;

/// <summary>
/// The nIndex values of GetWindowLong / SetWindowLong.
/// </summary>
public enum GetWindowLongFields
{
    /// <summary>
    /// The extended window styles.
    /// </summary>
    GWL_EXSTYLE = -20
}
