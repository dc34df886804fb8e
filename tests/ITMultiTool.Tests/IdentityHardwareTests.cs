using ITMultiTool.Models;
using ITMultiTool.Services;
using Xunit;

namespace ITMultiTool.Tests;

public class IdentityHardwareTests
{
    [Theory]
    [InlineData("", "Unknown")]
    [InlineData("   ", "Unknown")]
    [InlineData("None", "Unknown")]
    [InlineData("default string", "Unknown")]
    [InlineData("To Be Filled By O.E.M.", "Unknown")]
    [InlineData(" System Serial Number ", "Unknown")]
    [InlineData("0", "Unknown")]
    [InlineData("00000000", "Unknown")]
    [InlineData("  5CG1234XYZ \t", "5CG1234XYZ")]
    [InlineData("None123", "None123")]
    public void CleanSerial_TurnsPlaceholdersIntoUnknownAndTrimsTheRest(string raw, string expected)
    {
        Assert.Equal(expected, new HardwareService().CleanSerial(raw));
    }

    [Fact]
    public void GetOsVersionInfo_WithoutRegistryOrCim_LeavesUnknown()
    {
        var os = new HardwareService().GetOsVersionInfo();

        Assert.Equal("Unknown, Unknown, Build Unknown", os.Summary);
        Assert.Null(os.InstallDate);
        Assert.Equal("Unknown", os.InstalledProductKey);
        Assert.Equal("Unknown", os.OemBiosProductKey);
    }

    [Fact]
    public async Task GetHardwareSpecsAsync_WithoutRegistryOrCim_LeavesUnknown()
    {
        var specs = await new HardwareService().GetHardwareSpecsAsync();

        Assert.All(new[] { specs.CpuSummary, specs.RamSummary, specs.RamTopology, specs.Motherboard,
            specs.BiosSummary, specs.SerialNumber, specs.SecureBootStatus, specs.TpmStatus }, v => Assert.Equal("Unknown", v));
        Assert.Empty(specs.Gpus);
        Assert.False(specs.HasBattery);
    }

    [Fact]
    public void GetIdentitySummary_OverTheRealAdapterService_TakesItsPrimaryIpAndEnvironmentFallbacks()
    {
        var adapters = new NetworkAdapterService();

        var summary = new IdentityService(adapters).GetIdentitySummary();

        Assert.Equal(adapters.GetPrimaryLocalIp(adapters.GetAllAdapters()) ?? "None", summary.PrimaryLocalIp);
        Assert.Equal(Environment.MachineName, summary.ComputerName);
        Assert.Equal(Environment.UserDomainName + "\\" + Environment.UserName, summary.UserName);
        Assert.False(summary.IsDomain);
        Assert.Equal(Environment.UserDomainName, summary.DomainOrWorkgroup);
    }

    [Fact]
    public void GetIdentitySummary_WithNoAdapters_ShowsNone()
    {
        Assert.Equal("None", new IdentityService(new NoAdapters()).GetIdentitySummary().PrimaryLocalIp);
    }

    /// <summary>Reports no adapters but picks the primary IP by the real rule.</summary>
    private sealed class NoAdapters : INetworkAdapterService
    {
        private readonly NetworkAdapterService _real = new();
        public List<AdapterInfo> GetAllAdapters() => new();
        public VpnStatus GetVpnStatus(IEnumerable<AdapterInfo> adapters) => _real.GetVpnStatus(adapters);
        public string GetPrimaryLocalIp(IEnumerable<AdapterInfo> adapters) => _real.GetPrimaryLocalIp(adapters)!;
    }
}
