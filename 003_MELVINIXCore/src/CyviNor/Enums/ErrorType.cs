/*
 * Error categories; Undefined is value zero and is HandleError's default.
 */
namespace CyviNor.Enums;

public enum ErrorType
{
    Undefined,
    WebView2InitializationFailed
}
