namespace Bootstrapper
{
    /// <summary>
    /// The package builder's program: builds the MSI of each platform and the bundle, whose BA payloads (this exe, the
    /// MELVINIX.Installer.Core library and their dependencies) come from this exe's folder.
    /// It reads the upgrade codes from the [Installer] section of Build/cake.config, next to [SupportedOS].
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = new PackageBuilder
            {
                UpgradeCode = Helper.Util.GetCakeConfigValue("Installer", "UpgradeCode"),
                MsiUpgradeCode = Helper.Util.GetCakeConfigValue("Installer", "MsiUpgradeCode")
            };

            builder.Build();
        }
    }
}
