using System.Net.NetworkInformation;
using ITMultiTool.Models;
using ITMultiTool.Services;
using ITMultiTool.ViewModels;
using Xunit;

namespace ITMultiTool.Tests;

/// <summary>
/// The Network tab over this machine's real adapters, and the adapter service's rules. Only the
/// public IP lookup is a stand-in, since the real one asks outside hosts; nothing here pings.
/// The toggle saves the shared settings file, so this class shares a collection with the other
/// settings tests.
/// </summary>
[Collection(SettingsTests.Collection)]
public class NetworkTabTests
{
    /// <summary>Answers at once with a documentation address, so the tab's lookup ends in the constructor.</summary>
    private sealed class FixedPublicIpService : IPublicIpService
    {
        public PublicIpResult? Current { get; private set; } = new();

        public Task<PublicIpResult> FetchPublicIpAsync(CancellationToken cancellationToken = default)
        {
            Current = new PublicIpResult { IpAddress = "203.0.113.7", IsSuccess = true };
            return Task.FromResult(Current);
        }
    }

    [Fact]
    public void NetworkTab_ShowsUpRealAdapters_AndTheToggleShowsAllAndIsSaved()
    {
        var settings = new SettingsService();
        settings.Current.ShowDisconnectedVirtualAdapters = false;
        var adapterService = new NetworkAdapterService();
        var wifiService = new WifiService();
        var vm = new NetworkViewModel(new IdentityService(adapterService), new FixedPublicIpService(), wifiService,
            adapterService, new NetworkTestService(settings), settings, new SysinternalsService(), _ => { });

        var all = adapterService.GetAllAdapters();
        Assert.Equal(all.Where(a => a.IsUp && !a.IsVirtual).Select(a => a.Name), vm.DisplayedAdapters.Select(a => a.Name));
        Assert.Equal(adapterService.GetPrimaryLocalIp(all) ?? "None", vm.PrimaryLocalIp);
        Assert.Equal("203.0.113.7 (fetched Recently)", vm.PublicIpDisplay);

        // On a machine without Wi-Fi or VPN the services' answers equal the tab's first values,
        // so a refresh must also announce new Wi-Fi and VPN lines.
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        vm.LoadAllData();
        Assert.Contains(nameof(vm.Wifi), changed);
        Assert.Contains(nameof(vm.Vpn), changed);
        Assert.Equal(wifiService.GetWifiStatus().DisplayText, vm.Wifi.DisplayText);
        Assert.Equal(adapterService.GetVpnStatus(all).DisplayText, vm.Vpn.DisplayText);

        vm.ShowDisconnectedVirtual = true;
        Assert.Equal(all.Select(a => a.Name), vm.DisplayedAdapters.Select(a => a.Name));
        Assert.True(new SettingsService().Current.ShowDisconnectedVirtualAdapters);
    }

    [Fact]
    public void GetAllAdapters_LeavesOutLoopback()
    {
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        Assert.Contains(interfaces, i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback);

        var adapters = new NetworkAdapterService().GetAllAdapters();

        Assert.Equal(interfaces.Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(i => i.Name).Order(),
            adapters.Select(a => a.Name).Order());
    }

    [Theory]
    [InlineData("Ethernet:up:10.0.0.1 Vpn:down:10.8.0.1 Vpn:up:10.8.0.2 Vpn:up:10.8.0.3", "VPN: Active — Vpn2")]
    [InlineData("Ethernet:up:10.0.0.1 Vpn:down:10.8.0.1", "VPN: Not active")]
    public void GetVpnStatus_NamesTheFirstConnectedVpn(string spec, string expected)
    {
        Assert.Equal(expected, new NetworkAdapterService().GetVpnStatus(Adapters(spec)).DisplayText);
    }

    [Theory]
    [InlineData("Other:up:172.16.0.1 Vpn:up:10.8.0.2 WiFi:up:192.168.1.5 Ethernet:down:10.0.0.1", "192.168.1.5")]
    [InlineData("WiFi:up:192.168.1.5 Ethernet:up: Ethernet:up:10.0.0.7", "10.0.0.7")]
    [InlineData("Other:up:172.16.0.1 Vpn:up:10.8.0.2", "10.8.0.2")]
    [InlineData("Virtual:up:172.16.0.1 Other:up:172.16.0.2", "172.16.0.1")]
    [InlineData("Ethernet:down:10.0.0.1 WiFi:up:", null)]
    public void GetPrimaryLocalIp_PrefersEthernetThenWifiThenVpnAmongConnectedAdaptersWithAnAddress(string spec, string? expected)
    {
        Assert.Equal(expected, new NetworkAdapterService().GetPrimaryLocalIp(Adapters(spec)));
    }

    [Theory]
    [InlineData(true, true, "Example", null, "203.0.113.7 (fetched 13:45:07 via Example)")]
    [InlineData(false, false, null, "Lookup timed out", "Lookup timed out")]
    public void PublicIpResult_DisplayText(bool success, bool fetchedKnown, string? source, string? error, string expected)
    {
        var result = new PublicIpResult
        {
            IpAddress = "203.0.113.7",
            IsSuccess = success,
            LastFetched = fetchedKnown ? new DateTime(2024, 5, 1, 13, 45, 7) : null,
            SourceService = source,
            ErrorMessage = error
        };

        Assert.Equal(expected, result.DisplayText);
    }

    /// <summary>
    /// Builds adapters from "Type:up|down:IPv4" items (the address may be empty); each is named
    /// its type plus its position, e.g. "Vpn2".
    /// </summary>
    private static List<AdapterInfo> Adapters(string spec) => spec.Split(' ')
        .Select(item => item.Split(':'))
        .Select((p, i) => new AdapterInfo
        {
            Name = p[0] + i,
            Type = Enum.Parse<AdapterType>(p[0]),
            IsUp = p[1] == "up",
            IPv4Addresses = p[2].Length > 0 ? [p[2]] : []
        })
        .ToList();
}
