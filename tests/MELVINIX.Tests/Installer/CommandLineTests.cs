using Bootstrapper;
using Bootstrapper.Helper;
using Bootstrapper.Installer;
using Xunit;

namespace MELVINIX.Tests.Installer;

public class CommandLineTests
{
    // The arguments Burn hands the BA for the command line VpnAppUpdateHandler builds.
    private static readonly string[] UpdaterArgs =
    [
        "/FromSparkleUpdater",
        @"/INSTALLDIR=C:\Users\me\AppData\Roaming\MELVINIX\",
        "/POSITION=10,20",
        "/UPDATEID=42",
        "/UPDATEDRIVER=3",
        "/PRODUCTVERSION=2.5.1.7"
    ];

    [Fact]
    public void UpdaterCommandLine_IsReadIntoSwitchesAndValues()
    {
        Assert.Equal(CommandLineArgumentType.FromSparkleUpdater, CommandLineParser.ParseStringArgumentsToEnum(UpdaterArgs));
        Assert.Equal(@"C:\Users\me\AppData\Roaming\MELVINIX\", CommandLineParser.GetInstalledDirectory(UpdaterArgs));
        Assert.Equal("3", CommandLineParser.GetUpdateDriver(UpdaterArgs, "7"));
        Assert.Equal("42", CommandLineParser.GetUpdateId(UpdaterArgs, string.Empty));
        Assert.Equal(new Version(2, 5, 1, 7), CommandLineParser.GetProductVersion(UpdaterArgs, new Version(0, 0)));
    }

    [Theory]
    [InlineData(null, CommandLineArgumentType.None)]
    [InlineData("", CommandLineArgumentType.None)]
    [InlineData("/quiet /norestart", CommandLineArgumentType.None)]
    [InlineData("/fromsparkleupdater /fromsparkleupdater", CommandLineArgumentType.FromSparkleUpdater)]
    public void CommandLineWithoutValues_UsesDefaults(string commandLine, CommandLineArgumentType expected)
    {
        var args = commandLine?.Split(' ');

        Assert.Equal(expected, CommandLineParser.ParseStringArgumentsToEnum(args));
        Assert.Null(CommandLineParser.GetInstalledDirectory(args));
        Assert.Equal("7", CommandLineParser.GetUpdateDriver(args, "7"));
    }

    [Fact]
    public void InvalidProductVersion_KeepsTheDefault_AndEnumUtilityRejectsNonEnums()
    {
        Assert.Equal(new Version(1, 0), CommandLineParser.GetProductVersion(["/PRODUCTVERSION=next"], new Version(1, 0)));
        Assert.Throws<ArgumentException>(() => EnumUtility.GetEnumValueFromDescription<string>("/FromSparkleUpdater"));
    }

    [Theory]
    [InlineData("10.0.19045", "10.0.17763", ErrorCode.Succeed)]
    [InlineData("10.0.17763", "10.0.17763", ErrorCode.Succeed)]
    [InlineData("6.3.9600", "10.0.17763", ErrorCode.OsNotSupported)]
    public void OSCheck_RejectsOlderWindows(string current, string minimum, ErrorCode expected)
    {
        Assert.Equal(expected, OSCheck.IsSupportedOS(new Version(current), new Version(minimum)));
    }

    [Theory]
    [InlineData("x64", "amd64")]
    [InlineData("X86", "i386")]
    [InlineData("arm64", "arm64")]
    [InlineData("ARM", "arm64")]
    [InlineData("ia64", "")]
    public void ArchitectureAlias_NamesTheDriverFolder(string platform, string alias)
    {
        Assert.Equal(alias, Util.GetSystemArchitectureAlias(platform));
    }
}
