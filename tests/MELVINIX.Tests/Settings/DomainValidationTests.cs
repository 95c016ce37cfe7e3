using CyviNor.Utils;
using Xunit;

namespace MELVINIX.Tests.SettingsPages;

public class DomainValidationTests
{
    private const int LookupTimeoutMilliseconds = 500;

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("not a domain")]
    [InlineData("localhost")]
    [InlineData("-example.com")]
    [InlineData("example.c")]
    public void AddingADomain_RefusesAMalformedName(string input)
    {
        Assert.False(DomainUtility.IsValidDomain(input, LookupTimeoutMilliseconds, out _));
    }

    [Fact]
    public void AddingADomain_RefusesAnAddressThatIsNotAWebAddress()
    {
        Assert.False(DomainUtility.IsValidDomain("ftp://files.example.com", LookupTimeoutMilliseconds, out string extractedDomain));
        Assert.Equal(string.Empty, extractedDomain);
    }

    [Fact]
    public void AddingADomain_TakesTheHostOfAWebAddressAndRefusesItWhenItDoesNotResolve()
    {
        // .invalid is reserved: it never resolves.
        Assert.False(DomainUtility.IsValidDomain("https://nowhere.invalid/path?q=1", LookupTimeoutMilliseconds, out string extractedDomain));
        Assert.Equal("nowhere.invalid", extractedDomain);
    }

    [Theory]
    [InlineData("example.com", true)]
    [InlineData("mail.example.org", true)]
    [InlineData("x.io", true)]
    [InlineData("example", false)]
    [InlineData("exa mple.com", false)]
    [InlineData("example.com/path", false)]
    public void DomainNames_AreCheckedForTheirForm(string domainName, bool accepted)
    {
        Assert.Equal(accepted, DomainUtility.DoesDomainNameMatchesRegex(domainName));
    }
}
