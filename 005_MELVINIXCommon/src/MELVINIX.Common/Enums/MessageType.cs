/*
 * Message kinds are numbered from 1, so a default zero matches none of them.
 */
namespace MELVINIX.Common.Enums;

public enum MessageType
{
    Request = 1,
    Response = 2,
    Progress = 3,
    Acknowledgement = 4
}
