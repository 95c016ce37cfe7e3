/*
 * Identifies application folders by name, with implicit values starting at zero.
 */
namespace MELVINIX.Common.Enums;

public enum AppFolder
{
    BrowserUserData,
    CacheRoot,
    Diagnostics,
    DomainIcons,
    Flags,
    ProductRoot,
    ProductCacheRoot,
    Settings,
    WireGuard,
    ProductResource
}
