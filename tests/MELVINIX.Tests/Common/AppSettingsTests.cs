using Common;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MELVINIX.Tests.Common;

public class AppSettingsTests
{
    [Fact]
    public async Task Settings_AreSavedAndReadBack()
    {
        var settings = new AppSettings(NullLogger<AppSettings>.Instance);
        settings.UserEmail = "user@example.com";
        settings.ConnectWarpAtStartup = true;

        AppSettings loaded = null;
        for (var attempt = 0; attempt < 50 && loaded?.ConnectWarpAtStartup != true; attempt++)
        {
            await Task.Delay(100);
            loaded = AppSettings.FromFile();
        }

        Assert.True(AppSettings.FileExists());
        Assert.Equal("user@example.com", loaded.UserEmail);
        Assert.True(loaded.ConnectWarpAtStartup);
    }
}
