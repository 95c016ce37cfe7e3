/*
 * Bit-flag set of product entitlements: each member is a distinct power of two, so
 * CyviNorVpn|SecureBrowser is 5. Serializers that honor EnumMember use the quoted names.
 */
using System;
using System.Runtime.Serialization;

namespace MELVINIX.Common.Enums;

[Flags]
public enum ProductAccess
{
    [EnumMember(Value = "None")] None = 0,
    [EnumMember(Value = "cyvinor-vpn")] CyviNorVpn = 1 << 0,
    [EnumMember(Value = "livedrive")] LiveDrive = 1 << 1,
    [EnumMember(Value = "secure-browser")] SecureBrowser = 1 << 2,
    [EnumMember(Value = "sugarsync")] SugarSync = 1 << 3,
    [EnumMember(Value = "webprotection")] WebProtection = 1 << 4
}
