/*
 * Runs NetworkTestService's gateway, DNS and internet checks against loopback and checks the
 * summary line that names the first failing layer. CreateLocalService points both internet ping
 * targets and both DNS lookup hosts at this machine, so no run leaves it. RunTestsAsync takes the
 * gateway address first and the DNS server address second.
 */
using ITMultiTool.Models;
using ITMultiTool.Services;
using Xunit;

namespace ITMultiTool.Tests;

/// <summary>
/// Every probe target points at this machine, so the tests reach nothing else.
/// </summary>
public class NetworkTestServiceTests
{
    private static NetworkTestService CreateLocalService()
    {
        var settings = new SettingsService();
        settings.Current.InternetPingTarget = "127.0.0.1";
        settings.Current.InternetPingFallbackTarget = "127.0.0.1";
        settings.Current.InternetDnsLookupHost = "localhost";
        settings.Current.InternetDnsLookupFallbackHost = "localhost";
        return new NetworkTestService(settings);
    }

    [Fact]
    public async Task LocalGatewayAndDns_GiveThreeOkRows()
    {
        var result = await CreateLocalService().RunTestsAsync("127.0.0.1", "127.0.0.1");

        Assert.Equal("OK", result.Gateway.StatusTag);
        Assert.Equal("OK", result.Dns.StatusTag);
        Assert.Equal("OK", result.Internet.StatusTag);
        // Each row shows its own probe's answer, not the fallback that the other probe allows.
        Assert.Matches(@"^\d+ ms avg, [0-2]/4 lost$", result.Gateway.StatusMessage);
        Assert.Matches(@"^\d+ ms avg, [0-2]/4 lost$", result.Dns.StatusMessage);
        // The internet row joins its ping result with the DNS lookup result, and its target reads
        // "ping target / lookup host".
        Assert.Matches(@"^\d+ ms avg, [0-2]/4 lost \| DNS resolve OK$", result.Internet.StatusMessage);
        Assert.Equal("127.0.0.1 / localhost", result.Internet.TargetAddress);
        Assert.Equal("Gateway OK, DNS OK, Internet OK", result.SummaryLine);
        Assert.True(result.IsCompleted);
    }

    [Theory]
    [InlineData("")]
    [InlineData("0.0.0.0")]
    [InlineData("Unknown")]
    public async Task MissingGateway_IsSkippedWithItsReason(string gateway)
    {
        // The DNS address is empty too, so DNS is skipped while the internet row still passes
        // against loopback; StartsWith allows for whatever hint follows the three states.
        var result = await CreateLocalService().RunTestsAsync(gateway, "");

        Assert.Equal("Skipped", result.Gateway.StatusTag);
        Assert.Equal("Skipped — no gateway configured", result.Gateway.SkipReason);
        Assert.StartsWith("Gateway Skipped, DNS Skipped, Internet OK", result.SummaryLine);
    }

    [Theory]
    [InlineData(false, true, true, "Gateway Failed, DNS OK, Internet OK — check cable / Wi-Fi connection")]
    [InlineData(true, false, false, "Gateway OK, DNS Failed, Internet Failed — check DNS settings")]
    [InlineData(true, true, false, "Gateway OK, DNS OK, Internet Failed — check upstream router or ISP")]
    public void BuildSummaryLine_NamesTheFirstFailingLayer(bool gateway, bool dns, bool internet, string expected)
    {
        // Only the success flags are set, so the summary depends on them alone. The hint follows
        // the first failed layer in gateway, DNS, internet order: DNS and internet both failing
        // gives the DNS hint.
        var result = new NetworkTestOverallResult();
        result.Gateway.IsSuccess = gateway;
        result.Dns.IsSuccess = dns;
        result.Internet.IsSuccess = internet;

        Assert.Equal(expected, NetworkTestService.BuildSummaryLine(result));
    }
}
