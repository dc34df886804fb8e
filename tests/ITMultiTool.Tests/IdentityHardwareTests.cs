/*
 * Checks two pieces of code. HardwareService's serial cleanup turns blank, placeholder and
 * all-zero serials into "Unknown" and trims the rest. IdentityService builds its summary from an
 * adapter service and environment values. The summary tests run over this machine's real adapters,
 * so they compute their expectations from the same services rather than fixing them. NoAdapters
 * returns an empty adapter list to check the "None" fallback.
 */
using ITMultiTool.Models;
using ITMultiTool.Services;
using Xunit;

namespace ITMultiTool.Tests;

public class IdentityHardwareTests
{
    [Theory]
    [InlineData("", "Unknown")]
    [InlineData(" To Be Filled By O.E.M. ", "Unknown")]
    [InlineData("00000000", "Unknown")]
    [InlineData("  5CG1234XYZ \t", "5CG1234XYZ")]
    [InlineData("None123", "None123")]
    public void CleanSerial_TurnsPlaceholdersIntoUnknownAndTrimsTheRest(string raw, string expected)
    {
        Assert.Equal(expected, new HardwareService().CleanSerial(raw));
    }

    [Fact]
    public void GetIdentitySummary_OverTheRealAdapterService_TakesItsPrimaryIpAndEnvironmentFallbacks()
    {
        var adapters = new NetworkAdapterService();

        var summary = new IdentityService(adapters).GetIdentitySummary();

        // The expected value applies the same primary-IP rule to the same adapter list, so the
        // test holds on any machine; a null from the rule must show as "None".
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
        /// <summary>
        /// The ! only silences the nullable warning; over an empty list the rule returns null,
        /// which the summary is expected to show as "None".
        /// </summary>
        public string GetPrimaryLocalIp(IEnumerable<AdapterInfo> adapters) => _real.GetPrimaryLocalIp(adapters)!;
    }
}
