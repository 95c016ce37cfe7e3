using System;
using MELVINIX.Assets;
using Microsoft.Extensions.Configuration;

namespace MELVINIX.Core.Settings;

/// <summary>
/// This object contains all the url's required for accessing 
/// endpoints for VPN web sites and services.  All of the values are
/// stored in appsettings.json in the .Net Core app
/// can be accessed that way if needed 
/// </summary>
public class UrlSettings
{
    /// <summary>
    /// Only some keys are constants. The secure browser and WebProtection keys in Load come from
    /// nameof, so renaming those properties also renames the appsettings.json keys they read.
    /// </summary>
    private const string ApiBaseURLKey = "ApiBaseUrls";
    private const string LinkcheckerApiBaseUrlKey = "LinkcheckerApiBaseUrl";
    private const string VpnAlphaFeedUrlKey = "AlphaAppcastUrl";
    private const string VpnStableFeedUrlKey = "AppcastUrl";
    private const string VpnBetaFeedUrlKey = "BetaAppcastUrl";
    private const string VpnInternalBetaFeedUrlKey = "InternalBetaAppcastUrl";

    private string? _secureBrowserUrl;
    private string? _secureBrowserInAppUrlFormat;
    private string? _secureBrowserInAppSessionUrlFormat;

    private string? _linkCheckerApiUrl;

    // Hierarchy for chosing WebProt URL:
    // 1. appsettings.json url
    // 2. Appcast (server) url
    // 3. Value in Strings.resx
    private string? _appsettingsWebProtectionInstallerUrl;
    private string? _appcastWebProtectionInstallerUrl;

    private string? _vpnStableFeedUrl;
    private string? _vpnBetaFeedUrl;
    private string? _vpnAlphaFeedUrl;
    private string? _vpnInternalBetaFeedUrl;
    private string[]? _apiUrls;

    /// <summary>
    /// The url for accessing the link checker web service
    /// </summary>
    public string? LinkCheckerApiUrl
    {
        // Every getter falls back to a Strings resource when the backing field is null. Load
        // assigns null for a missing key, so an absent key yields the resource default.
        get => _linkCheckerApiUrl ?? Strings.LinkCheckerBaseAddress;
        set => _linkCheckerApiUrl = value;
    }
  
    /// <summary>
    /// The Url to reference for the secure browser that the View uses as a base url.
    /// </summary>
    /// <seealso cref="SecureBrowserInAppUrlFormat"/>
    /// <seealso cref="SecureBrowserInAppSessionUrlFormat"/>
    public string? SecureBrowserUrl
    {
        get => _secureBrowserUrl ?? Strings.SecureBrowserUrl;
        set => _secureBrowserUrl = value;
    }

    /// <summary>
    /// The Url to reference for the secure browser that the ViewModel uses as a base url.
    /// <remarks>
    /// This form of URL implies that the WebBrowser is being used <b>in App</b> without a session context.
    /// </remarks>
    /// </summary>
    /// <seealso cref="SecureBrowserUrl"/>
    /// <seealso cref="SecureBrowserInAppSessionUrlFormat"/>
    public string? SecureBrowserInAppUrlFormat
    {
        get => _secureBrowserInAppUrlFormat ?? Strings.SecureBrowserInAppUrlFormat;
        set => _secureBrowserInAppUrlFormat = value;
    }

    /// <summary>
    /// The Url to reference for the secure browser that the ViewModel uses as a base url.
    /// <remarks>
    /// This form of URL implies that the WebBrowser is being used <b>in App</b> within a session context.
    /// </remarks>
    /// </summary>
    /// <seealso cref="SecureBrowserUrl"/>
    /// <seealso cref="SecureBrowserInAppUrlFormat"/>
    public string? SecureBrowserInAppSessionUrlFormat
    {
        get => _secureBrowserInAppSessionUrlFormat ?? Strings.SecureBrowserInAppSessionUrlFormat;
        set => _secureBrowserInAppSessionUrlFormat = value;
    }

    /// <summary>
    /// The default Vpn appcast feed url.
    /// <remarks>
    /// This value can be set in the Appsettings.json file as the value of the "AppcastUrl"
    /// </remarks>
    /// </summary>
    public string? VpnStableFeedUrl
    {
        get => _vpnStableFeedUrl ?? Strings.SparkleStableFeedURL;
        set => _vpnStableFeedUrl = value;
    }

    /// <inheritdoc cref="VpnStableFeedUrl"/>
    public string? VpnBetaFeedUrl
    {
        get => _vpnBetaFeedUrl ?? Strings.SparkleBetaFeedURL;
        set => _vpnBetaFeedUrl = value;
    }
        
    /// <inheritdoc cref="VpnStableFeedUrl"/>
    public string? VpnAlphaFeedUrl
    {
        get => _vpnAlphaFeedUrl ?? Strings.AlphaFeedUrl;
        set => _vpnAlphaFeedUrl = value;
    }

    /// <inheritdoc cref="VpnStableFeedUrl"/>
    public string? VpnInternalBetaFeedUrl
    {
        get => _vpnInternalBetaFeedUrl ?? Strings.InternalBetaFeedUrl;
        set => _vpnInternalBetaFeedUrl = value;
    }

    /// <summary>
    /// StubAPI URLs settings
    /// </summary>
    public string[] ApiUrls 
    { 
        // Splits the comma-separated resource on first read and caches the result. TrimEntries
        // keeps empty entries, so "a, b" gives ["a","b"] but "a,,b" gives three items.
        get => _apiUrls ??= Strings.ApiUrls.Split(',', StringSplitOptions.TrimEntries);
        private set => _apiUrls = value;
    }

    /// <summary>
    /// The WebProtection Installer URL, if configured in appsettings.json.
    /// </summary>
    public string? WebProtectionInstallerUrl
    { 
        // This URL takes priority (if set) over any _appacast..._ override. Otherwise the appcast version is returned
        get => _appsettingsWebProtectionInstallerUrl ?? _appcastWebProtectionInstallerUrl ?? Strings.WebProtectionInstallerUrl;
        // The setter writes only the appsettings value. The appcast value is set only through
        // SetAppcastWebProtectionInstallerUrl.
        set => _appsettingsWebProtectionInstallerUrl = value;
    }
    
    /// <summary>
    /// Sets the value for the WebProtection Installer URL from the Appcast Server
    /// </summary>
    /// <param name="url"></param>
    public void SetAppcastWebProtectionInstallerUrl(string url)
    {
        // This value is returned only while the appsettings value is null.
        _appcastWebProtectionInstallerUrl = url;
    }

    /// <summary>
    /// Populate the Url Settings from config files
    /// </summary>
    /// <param name="configuration"></param>
    public void Load(IConfiguration configuration)
    {
        // A missing key assigns null, which restores the Strings fallback in the getter.
        SecureBrowserUrl = configuration.GetValue<string>(nameof(SecureBrowserUrl));
        SecureBrowserInAppUrlFormat = configuration.GetValue<string>(nameof(SecureBrowserInAppUrlFormat));
        SecureBrowserInAppSessionUrlFormat = configuration.GetValue<string>(nameof(SecureBrowserInAppSessionUrlFormat));
            
        // If the section is absent, the binder returns null and ApiUrls later falls back to
        // splitting the resource string.
        ApiUrls = configuration.GetSection(ApiBaseURLKey).Get<string[]>();
       
        LinkCheckerApiUrl = configuration.GetValue<string>(LinkcheckerApiBaseUrlKey);

        // A missing key leaves the appsettings value null, so an appcast URL set later can still
        // take effect.
        WebProtectionInstallerUrl = configuration.GetValue<string>(nameof(WebProtectionInstallerUrl));
        VpnAlphaFeedUrl = configuration.GetValue<string>(VpnAlphaFeedUrlKey);
        VpnInternalBetaFeedUrl = configuration.GetValue<string>(VpnInternalBetaFeedUrlKey);

        VpnStableFeedUrl = configuration.GetValue<string>(VpnStableFeedUrlKey);
        VpnBetaFeedUrl = configuration.GetValue<string>(VpnBetaFeedUrlKey);
    }
}
