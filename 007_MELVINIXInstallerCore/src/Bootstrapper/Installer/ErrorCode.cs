namespace Bootstrapper.Installer
{
    /// <summary>
    /// Exit codes of the bootstrapper application (values as MELVINIX.Common's InstallerExitCode has them).
    /// </summary>
    public enum ErrorCode
    {
        Succeed = 0,
        Failed = 1708,
        OsNotSupported = unchecked((int)0x800713EC)
    }
}
