/*
 * Names the application folders that other code refers to, from browser data to WireGuard.
 */
namespace MELVINIX.Core.Enums
{
    public enum AppFolder
    {
        BrowserUserData,
        CacheRoot,
        Diagnostics,
        DomainIcons,
        Flags,
        Settings,
        ProductCacheRoot,
        ProductRoot,
        WireGuard
    }
}
