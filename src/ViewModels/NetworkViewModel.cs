/*
 * Gathers this machine's identity, network adapters, Wi-Fi, VPN and public IP from injected
 * services and exposes them as bindable properties and commands. LoadAllData fills everything in a
 * fixed order: adapters are read first because the VPN status, primary local IP, filtered adapter
 * list and test targets are all derived from that same list. The public IP is looked up in the
 * background and fills in later. RunNetworkTestsAsync picks a gateway and DNS server from the
 * stored adapters and hands them to the test service, and the copy and launch commands report
 * outcomes through the toast callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ITMultiTool.Helpers;
using ITMultiTool.Models;
using ITMultiTool.Services;

namespace ITMultiTool.ViewModels
{
    public partial class NetworkViewModel : ObservableObject
    {
        private readonly IIdentityService _identityService;
        private readonly IPublicIpService _publicIpService;
        private readonly IWifiService _wifiService;
        private readonly INetworkAdapterService _adapterService;
        private readonly INetworkTestService _networkTestService;
        private readonly ISettingsService _settingsService;
        private readonly ISysinternalsService _sysinternalsService;
        /// <summary>
        /// Shows a short message to the user; used for copy confirmations, test summaries and
        /// launch results.
        /// </summary>
        private readonly Action<string> _toastNotifier;

        // Identity & local IP
        [ObservableProperty]
        private string _computerName = Environment.MachineName;

        [ObservableProperty]
        private string _domainLabel = "Workgroup:";

        [ObservableProperty]
        private string _domainOrWorkgroup = Environment.UserDomainName;

        [ObservableProperty]
        private string _loggedInUser = $"{Environment.UserDomainName}\\{Environment.UserName}";

        [ObservableProperty]
        private string _publicIpDisplay = "Detecting...";

        [ObservableProperty]
        private bool _isPublicIpLoading;

        [ObservableProperty]
        private string _primaryLocalIp = "Detecting...";

        // Other Adapters
        public ObservableCollection<AdapterInfo> DisplayedAdapters { get; } = new ObservableCollection<AdapterInfo>();
        
        /// <summary>
        /// Holds the unfiltered adapter list; LoadAllData replaces the whole list rather than
        /// updating it, so a reference taken from AllAdapters can go stale after a reload.
        /// </summary>
        private List<AdapterInfo> _allAdapters = new List<AdapterInfo>();
        public IReadOnlyList<AdapterInfo> AllAdapters => _allAdapters;

        [ObservableProperty]
        private bool _showDisconnectedVirtual;

        [ObservableProperty]
        private bool _hasNoActiveAdapters;

        // Wi-Fi & VPN
        [ObservableProperty]
        private WifiStatus _wifi = new();

        [ObservableProperty]
        private VpnStatus _vpn = new();

        // Network tests
        [ObservableProperty]
        private bool _isTestRunning;

        [ObservableProperty]
        private string _testProgressMessage = "Ready";

        [ObservableProperty]
        private NetworkTestOverallResult _networkTestResult = new();

        public NetworkViewModel(
            IIdentityService identityService,
            IPublicIpService publicIpService,
            IWifiService wifiService,
            INetworkAdapterService adapterService,
            INetworkTestService networkTestService,
            ISettingsService settingsService,
            ISysinternalsService sysinternalsService,
            Action<string> toastNotifier)
        {
            _identityService = identityService;
            _publicIpService = publicIpService;
            _wifiService = wifiService;
            _adapterService = adapterService;
            _networkTestService = networkTestService;
            _settingsService = settingsService;
            _sysinternalsService = sysinternalsService;
            _toastNotifier = toastNotifier;

            // Assigns the backing field, not the generated property, so
            // OnShowDisconnectedVirtualChanged does not fire here: it would save settings and
            // filter an adapter list that is still empty.
            _showDisconnectedVirtual = _settingsService.Current.ShowDisconnectedVirtualAdapters;

            LoadAllData(refreshPublicIp: true);
        }

        /// <summary>
        /// Pass refreshPublicIp false to reuse the public IP service's last result instead of
        /// starting a new network lookup.
        /// </summary>
        public void LoadAllData(bool refreshPublicIp = true)
        {
            var idSummary = _identityService.GetIdentitySummary();
            ComputerName = idSummary.ComputerName;
            DomainLabel = idSummary.IsDomain ? "Domain:" : "Workgroup:";
            DomainOrWorkgroup = idSummary.DomainOrWorkgroup;
            LoggedInUser = idSummary.UserName;

            // Must run before FilterAdapters, GetVpnStatus and GetPrimaryLocalIp, which all read
            // _allAdapters.
            _allAdapters = _adapterService.GetAllAdapters();
            FilterAdapters();

            Vpn = _adapterService.GetVpnStatus(_allAdapters);

            var localIp = _adapterService.GetPrimaryLocalIp(_allAdapters);
            PrimaryLocalIp = localIp ?? "None";

            Wifi = _wifiService.GetWifiStatus();

            // Trigger Public IP retrieval
            if (refreshPublicIp)
            {
                // Not awaited, so this method returns at once and PublicIpDisplay changes when the
                // lookup finishes.
                _ = FetchPublicIpAsync();
            }
            else
            {
                PublicIpDisplay = _publicIpService.Current.DisplayText;
            }

            // Detect gateway and DNS targets for testing while no test has completed
            if (!NetworkTestResult.IsCompleted)
            {
                // Falls back in three steps: an up adapter holding the primary IP, else an up
                // adapter with any gateway, else any up adapter. When PrimaryLocalIp is "None",
                // the first step matches nothing and the second decides.
                var primaryUp = _allAdapters.FirstOrDefault(a => a.IsUp && !string.IsNullOrEmpty(PrimaryLocalIp) && a.IPv4Addresses.Contains(PrimaryLocalIp))
                                ?? _allAdapters.FirstOrDefault(a => a.IsUp && a.Gateways.Count > 0)
                                ?? _allAdapters.FirstOrDefault(a => a.IsUp);

                var detectedGateway = primaryUp?.Gateways.FirstOrDefault(g => !string.IsNullOrWhiteSpace(g) && g != "0.0.0.0");

                var detectedDns = primaryUp?.DnsServers.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d));

                // Only shows the targets before a test; once a completed result is stored, reloads
                // leave its targets alone.
                NetworkTestResult.Gateway.TargetAddress = detectedGateway ?? "None";
                NetworkTestResult.Dns.TargetAddress = detectedDns ?? "None";
            }
        }

        [RelayCommand]
        public async Task RetryPublicIpAsync()
        {
            await FetchPublicIpAsync();
        }

        /// <summary>
        /// Shows a loading message and flag while the service call runs, then the service's display
        /// text.
        /// </summary>
        private async Task FetchPublicIpAsync()
        {
            IsPublicIpLoading = true;
            PublicIpDisplay = "Looking up public IP...";

            var result = await _publicIpService.FetchPublicIpAsync();
            PublicIpDisplay = result.DisplayText;

            IsPublicIpLoading = false;
        }

        /// <summary>
        /// Clears and refills the same collection so bindings keep pointing to one instance;
        /// HasNoActiveAdapters is true when nothing passes the filter.
        /// </summary>
        private void FilterAdapters()
        {
            DisplayedAdapters.Clear();
            // With the option on, every adapter is shown, including down and virtual ones; with it
            // off, only adapters that are up and not virtual are shown.
            var filtered = ShowDisconnectedVirtual
                ? _allAdapters
                : _allAdapters.Where(a => a.IsUp && !a.IsVirtual);

            foreach (var adapter in filtered)
            {
                DisplayedAdapters.Add(adapter);
            }

            HasNoActiveAdapters = DisplayedAdapters.Count == 0;
        }

        /// <summary>
        /// Runs when the property setter changes the value, so the choice is saved at once and the
        /// list is refiltered from the stored adapters without reloading them.
        /// </summary>
        partial void OnShowDisconnectedVirtualChanged(bool value)
        {
            _settingsService.Current.ShowDisconnectedVirtualAdapters = value;
            _settingsService.Save();
            FilterAdapters();
        }

        [RelayCommand]
        public async Task RunNetworkTestsAsync()
        {
            // Ignores a second start while a test is running; the flag is cleared in finally, even
            // after a failure.
            if (IsTestRunning) return;

            IsTestRunning = true;
            TestProgressMessage = "Test in progress…";

            try
            {
                // Unlike LoadAllData, this adds a step that prefers an up adapter with both a
                // gateway and a DNS server before settling for a gateway alone.
                var primaryUp = _allAdapters.FirstOrDefault(a => a.IsUp && !string.IsNullOrEmpty(PrimaryLocalIp) && a.IPv4Addresses.Contains(PrimaryLocalIp))
                                ?? _allAdapters.FirstOrDefault(a => a.IsUp && a.Gateways.Count > 0 && a.DnsServers.Count > 0)
                                ?? _allAdapters.FirstOrDefault(a => a.IsUp && a.Gateways.Count > 0)
                                ?? _allAdapters.FirstOrDefault(a => a.IsUp);

                // If the chosen adapter has no usable gateway, the first usable one on any up
                // adapter is taken; the result can still be null when none exists.
                var detectedGateway = primaryUp?.Gateways.FirstOrDefault(g => !string.IsNullOrWhiteSpace(g) && g != "0.0.0.0")
                                      ?? _allAdapters.Where(a => a.IsUp).SelectMany(a => a.Gateways).FirstOrDefault(g => !string.IsNullOrWhiteSpace(g) && g != "0.0.0.0");

                var detectedDns = primaryUp?.DnsServers.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d))
                                  ?? _allAdapters.Where(a => a.IsUp).SelectMany(a => a.DnsServers).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d));

                // Progress<T> posts each report through the synchronization context captured when
                // it is created, so messages reach the thread that started the test.
                var progress = new Progress<string>(msg =>
                {
                    TestProgressMessage = msg;
                });

                var result = await _networkTestService.RunTestsAsync(detectedGateway, detectedDns, progress);

                // Replacing the whole result means its IsCompleted flag now controls whether
                // LoadAllData updates the target addresses.
                NetworkTestResult = result;
                TestProgressMessage = result.SummaryLine;
                _toastNotifier(result.SummaryLine);
            }
            catch (Exception ex)
            {
                // Failures only change the progress text; no toast is shown and the previous
                // result is kept.
                TestProgressMessage = "Error running tests: " + ex.Message;
            }
            finally
            {
                IsTestRunning = false;
            }
        }

        [RelayCommand]
        public void CopyField(string? value)
        {
            // Null or empty values are ignored, with no toast.
            if (string.IsNullOrEmpty(value)) return;

            // The toast appears only when the clipboard write succeeds.
            if (ClipboardHelper.TrySetText(value))
            {
                _toastNotifier($"Copied: {value}");
            }
        }

        [RelayCommand]
        public void CopyAdapter(AdapterInfo? adapter)
        {
            if (adapter == null) return;

            // Builds one line per field joined with CRLF. An empty gateway list reads "None",
            // while other empty lists produce an empty value after the label.
            var text = $"Adapter: {adapter.Name} ({adapter.Description})\r\n" +
                       $"Type: {adapter.TypeDisplay} | Status: {adapter.Status}\r\n" +
                       $"MAC: {adapter.MacAddress}\r\n" +
                       $"IPv4: {string.Join(", ", adapter.IPv4Addresses)}\r\n" +
                       $"Subnet: {string.Join(", ", adapter.SubnetMasks)}\r\n" +
                       $"Gateway: {(adapter.Gateways.Count > 0 ? string.Join(", ", adapter.Gateways) : "None")}\r\n" +
                       $"DNS: {string.Join(", ", adapter.DnsServers)}\r\n" +
                       $"Assignment: {adapter.AssignmentMethodDisplay}\r\n" +
                       $"Link Speed: {adapter.LinkSpeed}\r\n" +
                       $"Network Profile: {adapter.ProfileDisplay}";

            // The IPv6 line is added only when an address exists, so most copies end at the
            // profile line.
            if (!string.IsNullOrEmpty(adapter.IPv6Address))
            {
                text += $"\r\nIPv6: {adapter.IPv6Address}";
            }

            if (ClipboardHelper.TrySetText(text))
            {
                _toastNotifier($"Copied details for {adapter.Name}");
            }
        }

        [RelayCommand]
        public void LaunchTcpView()
        {
            try
            {
                // Starts TCPView elevated; any exception, such as a failed launch, becomes a toast
                // instead of propagating.
                _sysinternalsService.LaunchGuiTool("tcpview64.exe", null, asAdmin: true);
                _toastNotifier("Launched Sysinternals TCPView (Elevated)");
            }
            catch (Exception ex)
            {
                _toastNotifier($"Could not launch TCPView: {ex.Message}");
            }
        }
    }
}
