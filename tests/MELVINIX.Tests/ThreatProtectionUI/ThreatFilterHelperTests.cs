using CyviNor.Enums;
using CyviNor.Helpers;
using Tpservices;
using Xunit;

namespace MELVINIX.Tests.ThreatProtectionUI;

// The web-threats filter: which detection kinds "Clear" removes for the filter on screen.
public class ThreatFilterHelperTests
{
    [Fact]
    public void EachFilter_ClearsOnlyItsOwnKinds()
    {
        Assert.Equal(new[] { ObjectKind.Adware }, ThreatFilter.AdsAndTrackers.ConvertToObjectKind());
        Assert.Equal(new[] { ObjectKind.Network, ObjectKind.IpAddress }, ThreatFilter.NetworkAttacks.ConvertToObjectKind());
        Assert.Equal(new[] { ObjectKind.Url, ObjectKind.Web, ObjectKind.WebContent, ObjectKind.Http, ObjectKind.Https },
            ThreatFilter.MaliciousLinks.ConvertToObjectKind());
    }

    [Fact]
    public void NoFilter_ClearsEveryKindOfEveryFilterOnce()
    {
        ObjectKind[] all = ThreatFilter.None.ConvertToObjectKind();

        Assert.Equal(all.Length, all.Distinct().Count());
        foreach (ThreatFilter filter in new[] { ThreatFilter.AdsAndTrackers, ThreatFilter.MaliciousDownloads, ThreatFilter.MaliciousLinks, ThreatFilter.NetworkAttacks, ThreatFilter.Processes })
        {
            Assert.All(filter.ConvertToObjectKind(), kind => Assert.Contains(kind, all));
        }
    }

    [Fact]
    public void TheReturnedKinds_AreACopy()
    {
        ObjectKind[] kinds = ThreatFilter.AdsAndTrackers.ConvertToObjectKind();
        kinds[0] = ObjectKind.Unknown;

        Assert.Equal(new[] { ObjectKind.Adware }, ThreatFilter.AdsAndTrackers.ConvertToObjectKind());
    }
}
