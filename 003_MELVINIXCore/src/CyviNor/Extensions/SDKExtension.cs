/*
 * Looks up localized API error messages and titles by building resource keys from the error type,
 * and falls back to generic strings when a key has no text.
 */
using MELVINIX.Assets;
using UILib.Utils;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace CyviNor.Extensions;

public static class SDKExtension
{
    public static string GetLocalizedApiError(this ISDKInternal sdk, ApiErrorType key)
    {
        // For example, an ApiErrorType member named X becomes the key "ApiErrorX".
        var keyString = $"ApiError{key}";

        var message = ResourceHelper.GetLocalizedResource<string>(keyString);
        if (string.IsNullOrEmpty(message))
        {
            // An empty or missing resource gives the general error text.
            message = Strings.GeneralError;
        }

        return message;
    }

    public static string GetLocalizedApiErrorTitle(this ISDKInternal sdk, ApiErrorType key)
    {
        // The title key adds a "Title" suffix, so a member named X becomes "ApiErrorXTitle".
        var titleResource = $"ApiError{key}Title";

        var title = ResourceHelper.GetLocalizedResource<string>(titleResource);

        if (string.IsNullOrEmpty(title))
        {
            // A missing title falls back to the VPN connection failure title.
            title = Strings.VPNConnectionFailedTitle;
        }

        return title;
    }
}
