/*
 * WebView2 status codes; the uint base holds values above int.MaxValue, such as 0x8007064E.
 */
namespace CyviNor.Enums;

public enum WebView2StatusCode : uint
{
    RuntimeNotInstalled = 0x8007064E,
    ExecutableNotFound = 0x80070002,
    UnknownError = 0xFFFFFFFF,

    // Success
    Success = 0x00000000
}
