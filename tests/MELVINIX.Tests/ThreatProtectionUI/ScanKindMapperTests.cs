using MELVINIX.Core.Modules.ThreatProtection.Models;
using Xunit;
using TpScanKind = MELVINIX.ThreatProtection.Enums.ScanKind;
using TpScanType = Tpservices.ScanType;

namespace MELVINIX.Tests.ThreatProtectionUI;

public class ScanKindMapperTests
{
    [Theory]
    [InlineData(ScanType.Quick, TpScanType.Quick, TpScanKind.Quick)]
    [InlineData(ScanType.Full, TpScanType.Full, TpScanKind.Full)]
    [InlineData(ScanType.Folder, TpScanType.Custom, TpScanKind.Custom)]
    public void ClientScanType_MapsToTheAgentTypeAndTheLibraryKind(ScanType clientType, TpScanType agentType, TpScanKind kind)
    {
        Assert.Equal(agentType, ScanKindMapper.MapClientScanTypeToAgentScanType(clientType));
        Assert.Equal(kind, ScanKindMapper.MapClientScanTypeToScanKind(clientType));
    }

    [Theory]
    [InlineData(ScanType.None)]
    [InlineData(ScanType.File)]
    [InlineData(ScanType.Scheduled)]
    public void OtherClientTypes_FallBackToAQuickScan(ScanType clientType)
    {
        Assert.Equal(TpScanType.Quick, ScanKindMapper.MapClientScanTypeToAgentScanType(clientType));
        Assert.Equal(TpScanKind.Quick, ScanKindMapper.MapClientScanTypeToScanKind(clientType));
    }
}
