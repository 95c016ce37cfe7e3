/*
 * Windows version tiers whose Description attributes give display text, ordered from newest to
 * oldest by ordinal.
 */
using System.ComponentModel;

namespace UILib.Utils.Interop.Enums;

public enum WindowsVersion
{
    [Description("Windows 10 and later")]
    Windows10,
    [Description("Windows 7 and later")]
    Windows7Plus,
    [Description("Windows Vista and later")]
    WindowsVista,
    [Description("Windows Legacy i.e. Xp. Definition Unknown")]
    WindowsLegacy,
}
