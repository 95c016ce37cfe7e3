/*
 * Memory allocation flags; [Flags] lets callers combine them, so Commit | Reserve equals 0x3000.
 */
using System;


namespace UILib.Utils.Interop.Enums;

[Flags]
public enum AllocationTypes
{
    Commit = 0x1000,
    Reserve = 0x2000,
    Decommit = 0x4000,
    Release = 0x8000,
    Reset = 0x80000,
    Physical = 0x400000,
    TopDown = 0x100000,
    LargePages = 0x20000000
}
