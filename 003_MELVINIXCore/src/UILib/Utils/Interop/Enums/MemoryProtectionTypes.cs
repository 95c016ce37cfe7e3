/*
 * Memory protection flags; the modifier values from 0x100 up sit above the base bits, so ReadWrite
 * | GuardModifierflag equals 0x104.
 */
using System;


namespace UILib.Utils.Interop.Enums;

[Flags]
public enum MemoryProtectionTypes
{
    Execute = 0x10,
    ExecuteRead = 0x20,
    ExecuteReadWrite = 0x40,
    ExecuteWriteCopy = 0x80,
    NoAccess = 0x01,
    ReadOnly = 0x02,
    ReadWrite = 0x04,
    WriteCopy = 0x08,
    GuardModifierflag = 0x100,
    NoCacheModifierflag = 0x200,
    WriteCombineModifierflag = 0x400
}
