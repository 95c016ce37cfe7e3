/*
 * Direction of a zoom step: in or out.
 */
namespace CyviNor.Enums;

public enum ZoomAction
{
    In,
    Out
}
