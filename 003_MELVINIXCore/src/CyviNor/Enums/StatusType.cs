/*
 * Names an operation outcome: none, success, failure or warning.
 */
namespace CyviNor.Enums
{
    public enum StatusType
    {
        None,
        Success,
        Fail,
        Warning
    }
}
