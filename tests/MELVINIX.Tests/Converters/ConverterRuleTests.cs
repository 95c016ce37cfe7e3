using System.Globalization;
using CyviNor.Converters;
using MELVINIX.Assets;
using MELVINIX.ThreatProtection.Enums;
using UILib.Converters;
using Xunit;

namespace MELVINIX.Tests.Converters;

// The rules behind the program's value converters (the converter classes themselves are WPF types and hand on to these).
public class ConverterRuleTests
{
    [Theory]
    [InlineData(0d, "0")]
    [InlineData(950d, "950")]
    [InlineData(1500d, "1.5K")]
    [InlineData(-1500d, "-1.5K")]
    [InlineData(2_500_000d, "2.5M")]
    [InlineData(7_200_000_000d, "7.2B")]
    [InlineData(1e15, "1,000.0T")]
    [InlineData(double.NaN, "NaN")]
    public void NumberAbbreviation_ScalesToTheLargestSuffix(double number, string expected)
    {
        InCulture(CultureInfo.InvariantCulture, () => Assert.Equal(expected, NumberAbbreviation.Abbreviate(number)));
    }

    [Fact]
    public void NumberAbbreviation_ReadsNumbersOfAnyTypeAndHandsBackOtherValues()
    {
        InCulture(CultureInfo.InvariantCulture, () =>
        {
            Assert.Equal("12.0K", NumberAbbreviation.Abbreviate(12_000));
            Assert.Equal("3.4M", NumberAbbreviation.Abbreviate("3400000"));
            Assert.Equal("many", NumberAbbreviation.Abbreviate("many"));
        });
    }

    [Theory]
    [InlineData(0.5, "0.5 KB")]
    [InlineData(999d, "999 KB")]
    [InlineData(1536d, "1.54 MB")]
    [InlineData(2_500_000d, "2.5 GB")]
    public void KilobytesText_ShowsTheSizeInTheFittingUnit(double kilobytes, string expected)
    {
        InCulture(CultureInfo.InvariantCulture, () => Assert.Equal(expected, KilobytesText.FromKilobytes(kilobytes)));
    }

    [Fact]
    public void KilobytesText_TakesDecimalsAndNullAndParsesBack()
    {
        InCulture(CultureInfo.InvariantCulture, () =>
        {
            Assert.Equal("1 MB", KilobytesText.FromKilobytes(1000m));
            Assert.Equal("0 KB", KilobytesText.FromKilobytes(null));
            Assert.Null(KilobytesText.FromKilobytes(5));
            Assert.Equal(1500d, KilobytesText.ToKilobytes("1.5 MB"));
            Assert.Null(KilobytesText.ToKilobytes("big"));
        });
    }

    [Fact]
    public void TimeSpanDisplay_CountsHoursPastADayAndRefusesNegativeDurations()
    {
        Assert.Equal("00:00:00", TimeSpanDisplay.ToDisplay(TimeSpan.Zero));
        Assert.Equal("01:02:03", TimeSpanDisplay.ToDisplay(new TimeSpan(1, 2, 3)));
        Assert.Equal("26:05:09", TimeSpanDisplay.ToDisplay(new TimeSpan(1, 2, 5, 9)));
        Assert.Null(TimeSpanDisplay.ToDisplay(TimeSpan.FromSeconds(-1)));
        Assert.Null(TimeSpanDisplay.ToDisplay(TimeSpan.MinValue));
    }

    [Fact]
    public void ThreatCountLabel_IsBlockedFromOneThreatOn()
    {
        Assert.Equal(Strings.Detected, ThreatCountLabel.ForCount(0));
        Assert.Equal(Strings.Blocked, ThreatCountLabel.ForCount(1));
        Assert.Equal(Strings.Blocked, ThreatCountLabel.ForCount(12L));
        Assert.Equal(Strings.Blocked, ThreatCountLabel.ForCount("3"));
        Assert.Equal(Strings.Detected, ThreatCountLabel.ForCount(-1));
        Assert.Equal(Strings.Detected, ThreatCountLabel.ForCount("several"));
        Assert.Equal(Strings.Detected, ThreatCountLabel.ForCount(null));
        Assert.NotEqual(Strings.Detected, Strings.Blocked);
    }

    [Fact]
    public void EnumLocalizedText_UsesTheStringNamedAfterTheValueElseTheName()
    {
        Assert.Equal("Quarantined", EnumLocalizedText.ForValue(ThreatAction.Quarantine));
        Assert.Equal("Stopped", EnumLocalizedText.ForValue(ScanHistoryStatus.Stopped));
        Assert.Equal("shown", EnumLocalizedText.ForValue(new KeyValuePair<string, string>("key", "shown")));
        Assert.Equal("42", EnumLocalizedText.ForValue(42));
        Assert.Null(EnumLocalizedText.ForValue(null));
    }

    private static void InCulture(CultureInfo culture, Action action)
    {
        CultureInfo previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = culture;
        try
        {
            action();
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }
}
