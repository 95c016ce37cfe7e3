using System.ComponentModel;
using System.Text.Json;
using CyviNor.Enums;
using CyviNor.Settings.Converters;
using Xunit;

namespace MELVINIX.Tests.SettingsPages;

public class SettingsFileTests
{
    private static readonly JsonSerializerOptions _options = new()
    {
        Converters = { new JsonDefaultStringEnumConverter<ApplicationCloseType>() }
    };

    [Theory]
    [InlineData("\"HideToSystemTray\"", ApplicationCloseType.HideToSystemTray)]
    [InlineData("\"quitapplication\"", ApplicationCloseType.QuitApplication)]
    [InlineData("\"MinimizeToTaskbar\"", ApplicationCloseType.ShowDialogAndAsk)]
    public void CloseStyle_IsReadByName_AndAnUnknownNameFallsBackToTheDefault(string json, ApplicationCloseType expected)
    {
        Assert.Equal(expected, JsonSerializer.Deserialize<ApplicationCloseType>(json, _options));
    }

    [Fact]
    public void CloseStyle_IsWrittenByName_AndAnEmptyValueIsRefused()
    {
        Assert.Equal("\"HideToSystemTray\"", JsonSerializer.Serialize(ApplicationCloseType.HideToSystemTray, _options));
        Assert.Throws<InvalidEnumArgumentException>(() => JsonSerializer.Deserialize<ApplicationCloseType>("\"\"", _options));
    }
}
