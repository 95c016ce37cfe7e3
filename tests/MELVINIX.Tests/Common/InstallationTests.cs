using MELVINIX.Common.Enums;
using MELVINIX.Common.Installation;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MELVINIX.Tests.Common;

public class InstallationTests
{
    [Fact]
    public void LogParser_ExtractsBundleAndMsiErrorContext()
    {
        var directory = Directory.CreateTempSubdirectory("melvinix-logs").FullName;
        File.WriteAllLines(Path.Combine(directory, "MELVINIX_20261210.log"),
            ["[0A1C:0B2D][2026-12-10T10:00:00]i001: Burn v3.14", "[0A1C:0B2D][2026-12-10T10:00:01]e000: Error 0x80070643: Failed to install MSI package."]);
        File.WriteAllLines(Path.Combine(directory, "MELVINIX_20261210_000_MainPackage_MELVINIX.log"),
            ["Action start 10:00:00: InstallFiles.", @"CustomAction InstallDrivers returned actual error code 1603 for C:\Users\alice\setup.exe", "MSI (s) (A0:B0) Return value 3."], System.Text.Encoding.Unicode);
        File.WriteAllText(Path.Combine(directory, "MELVINIX_old.cleanroom.log"), "e000: Error 0x80070001");

        var context = new InstallerLogParser(NullLoggerProvider.Instance).ParseLogsForError(1603, "MELVINIX_", directory);

        Assert.NotNull(context);
        Assert.Equal(1603, context.ErrorCode);
        Assert.Contains("0x80070643", context.BundleLogContext);
        Assert.DoesNotContain("cleanroom", context.BundleLogFileName);
        Assert.Contains("Return value 3", context.MsiLogContext);
        Assert.DoesNotContain("alice", context.MsiLogContext);
    }

    [Fact]
    public void LogParser_ReadsAnMsiLogWrittenInUtf8()
    {
        var directory = Directory.CreateTempSubdirectory("melvinix-logs").FullName;
        File.WriteAllLines(Path.Combine(directory, "MELVINIX_20261210_000_MainPackage_MELVINIX.log"),
            ["Action start 10:00:00: InstallFiles.", "MSI (s) (A0:B0) Return value 3."]);

        var context = new InstallerLogParser(NullLoggerProvider.Instance).ParseLogsForError(1603, "MELVINIX_", directory);

        Assert.Contains("Return value 3", context?.MsiLogContext);
    }

    [Theory]
    [InlineData(0, InstallerExitCode.Success, true, false, false)]
    [InlineData(-2, InstallerExitCode.OrchestratorConnectionLost, false, true, false)]
    [InlineData(3010, InstallerExitCode.RebootRequired, false, false, true)]
    [InlineData(12345, InstallerExitCode.Unknown, false, false, false)]
    public void ExitCodes_AreClassified(int code, InstallerExitCode expected, bool success, bool retryable, bool reboot)
    {
        var exitCode = InstallerExitCodes.ToExitCode(code);

        Assert.Equal(expected, exitCode);
        Assert.Equal(success, InstallerExitCodes.IsSuccess(exitCode));
        Assert.Equal(retryable, InstallerExitCodes.IsRetryable(exitCode));
        Assert.Equal(reboot, InstallerExitCodes.RequiresReboot(exitCode));
        Assert.False(string.IsNullOrWhiteSpace(InstallerExitCodes.GetExitCodeInfo(exitCode).GetUserMessage()));
    }
}
