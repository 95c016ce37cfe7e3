using CyviNor.Helpers;
using CyviNor.Model;
using Xunit;

namespace MELVINIX.Tests.SettingsPages;

public class SplitTunnelingApplicationTests
{
    [Theory]
    [InlineData(".exe", true)]
    [InlineData(".EXE", true)]
    [InlineData(".bat", false)]
    [InlineData(".lnk", false)]
    public void AddingAnApplication_AcceptsExecutablesOnly(string extension, bool accepted)
    {
        Assert.Equal(accepted, SplitTunnelingApplication.IsSupportedExtension(extension));
    }

    [Fact]
    public void AddingAnApplication_RefusesTheProgramItself()
    {
        string ownExe = ApplicationUIHelper.GetAppExeName();

        Assert.False(SplitTunnelingApplication.IsSupportedApplication(ownExe));
        Assert.False(SplitTunnelingApplication.IsSupportedApplication(ownExe.ToUpperInvariant()));
        Assert.True(SplitTunnelingApplication.IsSupportedApplication("editor.exe"));
    }
}
