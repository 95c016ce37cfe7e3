/*
 * Resolves the application's identity, per-user folder layout, build variant and product version
 * from an injected IApplicationInfoProvider and the entry assembly. Initialize must run first,
 * because the name properties and GetFolderPath throw InvalidOperationException until a provider
 * is stored. GetProductVersion prefers a version string kept under the vendor's HKEY_CURRENT_USER
 * key over the assembly version, and it and SetProductVersion both update the cached
 * ProductVersion property.
 */
using MELVINIX.Common.Abstractions;
using MELVINIX.Common.Attributes;
using MELVINIX.Common.Enums;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MELVINIX.Common.Helpers;

public static class ApplicationHelper
{
    public const string ProductVersionKey = "ProductVersion";
    public const string BrowserUserDataFolderName = "User Data";
    public const string DiagnosticsFolderName = "Diagnostics";
    public const string DomainIconsFolderName = "DomainIconsCache";
    public const string FlagsFolderName = "Flags";
    public const string ServerListCacheFileName = "cache.dat";
    public const string SettingsFolderName = "Settings";
    public const string WireGuardFolderName = "WireGuard";
    public const string ResourcesFolderName = "Resources";
    public const string WebpagesFolderName = "WebPages";

    /// <summary>
    /// Set once by Initialize and shared by every name, registry-path and folder member below.
    /// </summary>
    private static IApplicationInfoProvider _applicationInfoProvider;
    public static void Initialize(IApplicationInfoProvider provider) => 
        _applicationInfoProvider = provider ?? throw new ArgumentNullException(nameof(provider));
    public static CultureInfo DefaultCulture => _defaultCulture;
    /// <summary>
    /// Settable, and read on each GetFolderPath call, so changing it moves every cache folder
    /// except ProductRoot and ProductResource.
    /// </summary>
    public static string LocalApplicationDataDirPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public static string VendorRegistryKey => $@"Software\{_applicationInfoProvider.Company}\{_applicationInfoProvider.ApplicationName}";
    /// <summary>
    /// Stays null until GetProductVersion or SetProductVersion has run.
    /// </summary>
    public static Version ProductVersion { get; private set; } = null;
    public static string CompleteVendorRegistryPath => $@"Computer\HKEY_CURRENT_USER\{VendorRegistryKey}";
    public static string CompleteManagedProductsRegistryPath => $@"Computer\HKEY_CURRENT_USER\{VendorRegistryKey}\ManagedProducts";
    public static string ApplicationName => _applicationInfoProvider?.ApplicationName ?? throw new InvalidOperationException($"{nameof(ApplicationHelper)}.{nameof(Initialize)} must be called before accessing {nameof(ApplicationName)}");
    public static string AppDirectoryName => _applicationInfoProvider?.AppDirectoryName ?? throw new InvalidOperationException($"{nameof(ApplicationHelper)}.{nameof(Initialize)} must be called before accessing {nameof(AppDirectoryName)}");
    public static string ThreatProtectionAppName => _applicationInfoProvider?.ThreatProtectionAppName ?? throw new InvalidOperationException($"{nameof(ApplicationHelper)}.{nameof(Initialize)} must be called before accessing {nameof(ThreatProtectionAppName)}");

    /// <summary>
    /// Read from BuildVariantAttribute.Variant on the entry assembly, or on the executing assembly
    /// when there is no entry assembly; falls back to Stable when the attribute or a matching enum
    /// value is absent.
    /// </summary>
    public static UpdateChannel BuildVariant
    {
        get
        {
            Assembly executingAssembly = AssemblyHelper.GetMainOrCurrentAssembly();

            return AssemblyHelper.GetEnumFromAssemblyAttribute<BuildVariantAttribute, UpdateChannel>(executingAssembly, "Variant", UpdateChannel.Stable);
        }
    }
    /// <summary>
    /// Builds paths from LocalApplicationData, ApplicationName and AppDirectoryName. With root
    /// C:\Local, name App and directory Dir: Settings gives C:\Local\App\Dir\Settings, CacheRoot
    /// gives C:\Local\App and ProductCacheRoot gives C:\Local\App\Dir.
    /// </summary>
    public static string GetFolderPath(AppFolder folder)
    {
        if (_applicationInfoProvider is null)
        {
            throw new InvalidOperationException($"{nameof(ApplicationHelper)}.{nameof(Initialize)} must be called before accessing {nameof(GetFolderPath)}");
        }

        // Computed even for ProductRoot and ProductResource, which come from the application's
        // install directory instead.
        string appCacheRoot = Path.Combine(LocalApplicationDataDirPath, ApplicationName, AppDirectoryName);

        // Any AppFolder value not listed here yields null rather than an exception.
        return folder switch
        {
            AppFolder.BrowserUserData => Path.Combine(appCacheRoot, BrowserUserDataFolderName),
            AppFolder.CacheRoot => Path.Combine(LocalApplicationDataDirPath, ApplicationName),
            AppFolder.Diagnostics => Path.Combine(appCacheRoot, DiagnosticsFolderName),
            AppFolder.DomainIcons => Path.Combine(appCacheRoot, DomainIconsFolderName),
            AppFolder.Flags => Path.Combine(appCacheRoot, FlagsFolderName),
            AppFolder.ProductRoot => PathHelper.GetApplicationDirectory(),
            AppFolder.ProductCacheRoot => appCacheRoot,
            AppFolder.ProductResource => Path.Combine(PathHelper.GetApplicationDirectory(), ResourcesFolderName),
            AppFolder.Settings => Path.Combine(appCacheRoot, SettingsFolderName),
            AppFolder.WireGuard => Path.Combine(appCacheRoot, WireGuardFolderName),
            
            _ => null,
        };
    }

    public static Version GetProductVersion()
    {
        Version version = AssemblyHelper.GetAssemblyVersion();

        try
        {
            // The assembly version is passed as the default value for the registry read.
            string productVersionStr = RegistryHelper.GetCurrentUserKeyValue(VendorRegistryKey, ProductVersionKey, version.ToString());

            if (Version.TryParse(productVersionStr, out Version productVersion))
            {
                version = productVersion;
            }
            
            return version;
        }
        catch
        {
            return version;
        }
        finally
        {
            // Runs on both the success and the exception path, so the cache always holds the
            // returned value.
            ProductVersion = version;
        }
    }

    /// <summary>
    /// Writes the registry value that GetProductVersion reads back, then updates the cache to
    /// match.
    /// </summary>
    public static void SetProductVersion(Version productVersion)
    {
        ArgumentNullException.ThrowIfNull(productVersion, nameof(productVersion));

        RegistryHelper.SetCurrentUserKeyValue(VendorRegistryKey, ProductVersionKey, productVersion.ToString());

        ProductVersion = productVersion;
    }

    private static CultureInfo _defaultCulture = new("en");
}
