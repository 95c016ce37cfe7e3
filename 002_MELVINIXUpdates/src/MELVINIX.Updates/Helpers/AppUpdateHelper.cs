using MELVINIX.Updates.Interfaces;

namespace MELVINIX.Updates.Helpers;

public static class AppUpdateHelper {
    public static string GetMatchingInstallerUrl(
        IUpdateInfo[] updateItems, 
        Version referenceProductVersion, 
        string targetProductName) {

        if (updateItems == null) {
            return null;
        }

        // Matches on the suite's own Version, unlike CheckThreatProtectionUpdate, which matches
        // the item's Version. System.Version == compares by value, and null == null is true.
        var referenceUpdateItem = updateItems.FirstOrDefault(item => item.ProductSuitInfo != null && item.ProductSuitInfo.Version == referenceProductVersion);
        if (referenceUpdateItem == null) {
            return null;
        }

        var threatProduct = referenceUpdateItem.ProductSuitInfo.GetProduct(targetProductName);

        return threatProduct?.Url;
    }

    /// <summary>
    /// Versions compare component by component, and a missing component counts as lower. A required
    /// 2.1.0 against an installed 2.1 reports an update, while 2.1 against 2.1 does not.
    /// </summary>
    public static (bool IsUpdateNeeded, string InstallerUrl) CheckThreatProtectionUpdate(
        IUpdateInfo[] updateItems,
        Version currentMelvinixVersion,
        Version installedTpVersion,
        string threatProtectionAppName) {

        // 1. Validate input parameters
        if (updateItems == null || updateItems.Length == 0) {
            // A null or empty list returns before the arguments are checked, so null versions do
            // not throw in that case.
            return (false, null);
        }

        if (currentMelvinixVersion == null) {
            throw new ArgumentNullException(nameof(currentMelvinixVersion));
        }

        if (installedTpVersion == null) {
            throw new ArgumentNullException(nameof(installedTpVersion));
        }

        if (string.IsNullOrWhiteSpace(threatProtectionAppName)) {
            throw new ArgumentException("Threat Protection app name cannot be null or empty", nameof(threatProtectionAppName));
        }

        // 2. Find update item matching current MELVINIX version
        var matchingUpdateItem = updateItems
            .Where(u => u.ProductSuitInfo != null)
            .FirstOrDefault(u => u.Version.Equals(currentMelvinixVersion));

        if (matchingUpdateItem == null) {
            // Cannot find reference update for current MELVINIX version
            return (false, null);
        }

        // 3. Get Threat Protection product from matched update item
        var tpProduct = matchingUpdateItem.ProductSuitInfo?.GetProduct(threatProtectionAppName);

        // A product whose Version is null also ends as no update below, since null <= any Version
        // is true.
        if (tpProduct == null) {
            // Threat Protection product not found in this release
            return (false, null);
        }

        // 4. Compare required TP version with installed version
        if (tpProduct.Version <= installedTpVersion) {
            // Already have required version or newer
            return (false, null);
        }

        // 5. Validate download URL
        if (string.IsNullOrWhiteSpace(tpProduct.Url)) {
            // Update available but no download URL
            return (false, null);
        }

        // Update needed with valid URL
        return (true, tpProduct.Url);
    }
}
