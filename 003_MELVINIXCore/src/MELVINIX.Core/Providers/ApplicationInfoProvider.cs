/*
 * Exposes the application name, directory name, company name and threat-protection app name
 * through IApplicationInfoProvider, reading each value straight from the Strings resources.
 */
using MELVINIX.Common.Abstractions;
using MELVINIX.Assets;

namespace MELVINIX.Core.Providers
{
    public class ApplicationInfoProvider : IApplicationInfoProvider
    {
        public string ApplicationName => Strings.AppNameAlias;

        public string AppDirectoryName => Strings.AppDirectoryName;

        public string Company => Strings.CompanyName;

        public string ThreatProtectionAppName => Strings.ThreatProtectionAppName;
    }
}
