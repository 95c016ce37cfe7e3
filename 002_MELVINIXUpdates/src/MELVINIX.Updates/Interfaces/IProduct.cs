/*
 * One product in a suite: offered version, download URL, validity check, check status and
 * installed version.
 */
using MELVINIX.Common.Enums;

namespace MELVINIX.Updates.Interfaces {
    public interface IProduct {
        string Name { get; }
        Version Version { get; }
        string Url { get; }
        bool IsValid();
        VersionCheckStatus Status { get; }
        Version InstalledVersion { get; }
    }
}
