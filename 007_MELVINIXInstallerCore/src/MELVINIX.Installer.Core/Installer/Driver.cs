using System;

namespace MELVINIX.Installer.Core.Installer
{
    /// <summary>
    /// Drivers to (re)install, as the UPDATE_DRIVER property carries them.
    /// </summary>
    [Flags]
    public enum Driver
    {
        None = 0,
        OpenVPNTap = 1,
        OpenVPNDco = 2,
        Callout = 4
    }
}
