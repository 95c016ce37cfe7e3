using System.ComponentModel;

namespace CyviNor.Enums;

/// <summary>
/// Specifies the type of logout action performed by the application.
/// </summary>
internal enum LogOutActionType
{
    /// <summary>
    /// Represents an action that redirects the user to the account screen.
    /// </summary>
    /// <remarks>This field is used to indicate that a specific user flow or logout process should lead to
    /// the account screen.</remarks>
    [Description("Account Screen")]
    AccountScreen,

    /// <summary>
    /// Represents an action that occurs when a session has expired.
    /// </summary>
    /// <remarks>This field is used to indicate that the user's session is no longer valid, prompting
    /// actions such as logging out or redirecting to the account screen.</remarks>
    [Description("Session Expired")]
    SessionExpired,
}
