namespace MELVINIX.Core.Common.Interface;

/// <summary>
/// Carries the event URL both as plain Url and as encrypted SecuredUrl.
/// </summary>
public interface IWebPayload
{
    /// <summary>
    /// Contains the URL that triggered a reported event in browser extension.
    /// </summary>
    string Url { get; set; }

    /// <summary>
    /// Secured URL that would be returned back in response.
    /// Contains the encrypted URL that triggered a reported event in browser extension.
    /// </summary>
    string SecuredUrl { get; set; }
}
