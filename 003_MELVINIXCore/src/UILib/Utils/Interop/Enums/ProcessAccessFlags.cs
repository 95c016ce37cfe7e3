/*
 * Process access rights as flags; All, 0x001F0FFF, already contains every individual bit listed
 * below.
 */
using System;

namespace UILib.Utils.Interop.Enums;

[Flags]
public enum ProcessAccessFlags
{
    All = 0x001F0FFF,
    Terminate = 0x00000001,
    CreateThread = 0x00000002,
    VMOperation = 0x00000008,
    VMRead = 0x00000010,
    VMWrite = 0x00000020,
    DupHandle = 0x00000040,
    SetInformation = 0x00000200,
    QueryInformation = 0x00000400,
    Synchronize = 0x00100000
}
