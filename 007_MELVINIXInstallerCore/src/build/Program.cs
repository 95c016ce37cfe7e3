using System.IO;

namespace Bootstrapper
{
    /// <summary>
    /// The package builder's program: builds the MSI of each platform and the bundle with this assembly as its BA.
    /// It reads the upgrade codes from the [Installer] section of Build/cake.config, next to [SupportedOS].
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = new PackageBuilder
            {
                UpgradeCode = Helper.Util.GetCakeConfigValue("Installer", "UpgradeCode"),
                MsiUpgradeCode = Helper.Util.GetCakeConfigValue("Installer", "MsiUpgradeCode"),
                UiAssembly = Path.GetFileName(typeof(Program).Assembly.Location)
            };

            builder.Build();
        }
    }
}
