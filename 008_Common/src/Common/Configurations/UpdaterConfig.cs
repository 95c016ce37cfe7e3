/*
 * Supplies fixed update settings: feed addresses for beta, production and nightly channels, a
 * daily check that also runs at startup, a DSA public key in XML form, and installer arguments.
 * Most members are virtual so a subclass can override them, but ProductionAppcastUri and
 * NightlyAppcastUri are not virtual.
 */
using System;

namespace Common.Configurations
{
    public class UpdaterConfig
    {
        /// <summary>
        /// Each of these getters builds a new Uri on every read rather than caching one.
        /// </summary>
        public virtual Uri BetaAppcastUri => new Uri("https://downloads.welsanixclient.com/v1/update/sparkle/windows/beta");
        public Uri ProductionAppcastUri => new Uri("https://downloads.welsanixclient.com/v1/update/sparkle/windows/ga");
        public Uri NightlyAppcastUri => new Uri("https://downloads.welsanixclient.com/v1/update/sparkle/windows/nightly");
        public virtual TimeSpan CheckInterval => TimeSpan.FromDays(1);
        public virtual bool CheckOnStartup => true;
        public virtual string DsaPublicKey => "<DSAKeyValue><P>5GkqTomH/3Nh8fW4vysJFFcWCYvwOHZ7h6LFQ3O1EqwXBCYMwM3UJrVPKVDKgp/XHysia+jkJsAQlcS3PooIH9tO62C6+5UryAAEbK+ImW0m+2tsepdr2BF0HtXRdnnpViIncrg8YBVIczLG4iNKm31lo9OA0JdsdUh8BWyb2ts=</P><Q>t4lbL3IqXu+4qBJ2dSo9ntXufME=</Q><G>rdrszU7V74GBcL6fM4Tw2PhP1YLSwFbH0tgfMJJXlc8sarbBdsb/+ujhmx7vg3L2sWRI40bF2KP5XrZorTBlIuGLFpLmvGCnk0940qb+LfdecqiwZmsjVSOS5vUWpCmNLXqfeDIwX/3e8kxdDaU6/ZbKnpoaHdxC2WEpxVGHyQg=</G><Y>e/+/aeXnirk5jkBdp88qsUGfaIUOs4dxl5jsQ8KEb82XX4JtomxhUD6DfveMVNS9XQwi8YnqBSmgeHI6WenhHoF9ED4LS+3BoLo4ExyF4eKcZMCEIuiLqsxSHBEdju8f/IZdVjVLqvkmQfzoq9XsQW9I5gMCcoOyE55xoQbybps=</Y></DSAKeyValue>";
        /// <summary>
        /// The result is /passive /l followed by InstallerLogPath in quotes, so a path containing
        /// spaces stays one argument.
        /// </summary>
        public virtual string CustomInstallerArguments => "/passive /l \"" + Constants.InstallerLogPath + "\"";
        public virtual bool RelaunchAfterUpdate => false; // Do not change this

    }
}
