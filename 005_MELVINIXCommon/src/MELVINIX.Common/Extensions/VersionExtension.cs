/*
 * Strips the revision part from a version, given either as a Version object or as text that is
 * parsed first.
 */
namespace MELVINIX.Common.Extensions;

public static class VersionExtension
{
    public static Version WithoutRevision(this Version version)
    {
        if (version == null)
        {
            throw new ArgumentNullException(nameof(version));
        }

        return version.Build < 0 ? new Version(version.Major, version.Minor) : new Version(version.Major, version.Minor, version.Build);
    }
    
    public static Version WithoutRevision(this string versionString)
    {
        if (string.IsNullOrWhiteSpace(versionString))
        {
            throw new ArgumentNullException(nameof(versionString));
        }

        // Blank input throws, but non-blank text that fails to parse, such as "abc", returns null.
        if (!Version.TryParse(versionString, out var version))
        {
            return null;
        }

        return version.Build < 0 ? new Version(version.Major, version.Minor) : new Version(version.Major, version.Minor, version.Build);
    }

}
