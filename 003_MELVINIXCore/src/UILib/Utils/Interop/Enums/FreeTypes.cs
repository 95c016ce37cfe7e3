/*
 * Free operation flags, with the same values as AllocationTypes.Decommit and Release.
 */
using System;


namespace UILib.Utils.Interop.Enums;

[Flags]
public enum FreeTypes
{
    Decommit = 0x4000,
    Release = 0x8000
}
