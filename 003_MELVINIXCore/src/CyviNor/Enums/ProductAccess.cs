/*
 * Defines product entitlements as bit flags so several can be combined, each serialized under the
 * string in its EnumMember value.
 */
using System;
using System.Runtime.Serialization;

namespace CyviNor.Enums
{
    /// <summary>
    /// Each member holds its own single bit, so 0x000003 means CyviNorVpn and LiveDrive together,
    /// and None is zero.
    /// </summary>
    [Flags]
    public enum ProductAccess
    {
        [EnumMember(Value = "None")] None = 0x000000,
        [EnumMember(Value = "cyvinor-vpn")] CyviNorVpn = 0x000001,
        [EnumMember(Value = "livedrive")] LiveDrive = 0x000002,
        [EnumMember(Value = "secure-browser")] SecureBrowser = 0x000004,
        [EnumMember(Value = "zenvivio-advanced-security")] ZenvivioAdvancedSecurity = 0x000008,
        [EnumMember(Value = "sugarsync")] SugarSync = 0x000010,
    }
}
