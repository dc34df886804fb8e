/*
 * Runs a three-stage connectivity check and folds the results into one NetworkTestOverallResult:
 * it pings the gateway, pings the DNS server, then probes the internet with a ping and a name
 * lookup run side by side. RunTestsAsync drives the stages in that order and reports progress text
 * before each one. It then uses the internet result to recast gateway and DNS ping failures as
 * ICMP blocking, and builds a one-line summary last. PingTargetAsync and ResolveDnsAsync are the
 * shared primitives; they turn errors into lost-packet counts or false instead of throwing.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using ITMultiTool.Models;

namespace ITMultiTool.Services
{
    public class NetworkTestService : INetworkTestService
    {
        /// <summary>
        /// Number of echo requests per target; a result with lost == PingCount is read as "nothing
        /// answered", which is also what a blank host reports.
        /// </summary>
        private const int PingCount = 4;
        /// <summary>
        /// Per-echo timeout, so a silent target costs at most about 4 × 2.5 s = 10 s of pinging.
        /// </summary>
        private const int TimeoutMs = 2500;

        /// <summary>
        /// Read at the start of each internet probe rather than cached, so edits to the probe
        /// targets apply on the next run.
        /// </summary>
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// The internet probe targets are read from the settings at each run.
        /// </summary>
        public NetworkTestService(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        /// <summary>
        /// Cancellation does not throw here: the ping loops stop early and the DNS lookups return
        /// false, so a cancelled run still returns a result marked completed. A null or placeholder
        /// address gives a skipped result, not a failure.
        /// </summary>
        public async Task<NetworkTestOverallResult> RunTestsAsync(
            string? gatewayIp,
            string? dnsIp,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var result = new NetworkTestOverallResult();

            // 1. Gateway Ping
            progress?.Report("Pinging Default Gateway...");
            result.Gateway = await TestTargetAsync("Default Gateway", gatewayIp, "Skipped — no gateway configured", cancellationToken);

            // 2. DNS Ping
            progress?.Report("Pinging Primary DNS Server...");
            result.Dns = await TestTargetAsync("Primary DNS", dnsIp, "Skipped — no DNS server configured", cancellationToken);

            // 3. Internet (ICMP + DNS resolution)
            progress?.Report("Testing Internet Reachability...");
            result.Internet = await TestInternetAsync(cancellationToken);

            // Cross-correlate: treat targets as reachable when only ICMP is blocked
            if (result.Internet.IsSuccess && !result.Gateway.IsSkipped && !result.Gateway.IsSuccess)
            {
                result.Gateway.IsSuccess = true;
                result.Gateway.StatusMessage = "Route active (ICMP blocked by router)";
            }

            // Only a successful name resolution, not a successful internet ping, upgrades the DNS
            // target.
            if (result.Internet.DnsResolvedOk == true && !result.Dns.IsSkipped && !result.Dns.IsSuccess)
            {
                result.Dns.IsSuccess = true;
                result.Dns.StatusMessage = "DNS queries OK (ICMP blocked)";
            }

            // Built after the overrides above so the summary reflects the rewritten statuses.
            result.SummaryLine = BuildSummaryLine(result);
            result.IsCompleted = true;
            progress?.Report("Test complete.");

            return result;
        }

        private static async Task<TargetTestResult> TestTargetAsync(
            string name,
            string? targetIp,
            string skipReason,
            CancellationToken cancellationToken)
        {
            // These placeholder values are treated like an empty address; a null address is shown
            // as "None".
            if (string.IsNullOrWhiteSpace(targetIp) || targetIp == "0.0.0.0" || targetIp == "None" || targetIp == "Unknown")
            {
                return new TargetTestResult
                {
                    TargetName = name,
                    TargetAddress = targetIp ?? "None",
                    IsTested = true,
                    IsSkipped = true,
                    SkipReason = skipReason,
                    IsSuccess = false,
                    StatusMessage = skipReason
                };
            }

            var (success, lost, avgMs) = await PingTargetAsync(targetIp, cancellationToken);

            // Example: replies of 10, 12 and 14 ms with one timeout give "12 ms avg, 1/4 lost".
            // IsSuccess comes separately from PingTargetAsync, so a target with some replies can
            // still be marked failed.
            string status = lost == PingCount
                ? "No reply (4/4 lost)"
                : $"{avgMs:F0} ms avg, {lost}/{PingCount} lost";

            return new TargetTestResult
            {
                TargetName = name,
                TargetAddress = targetIp,
                IsTested = true,
                IsSkipped = false,
                IsSuccess = success,
                PingsTotal = PingCount,
                PingsLost = lost,
                AverageMs = avgMs,
                StatusMessage = status
            };
        }

        /// <summary>
        /// Runs the primary ping and DNS lookup concurrently, then tries each fallback only when
        /// its primary failed and the run was not cancelled. Either check passing marks the
        /// internet reachable, so a network that drops ICMP still passes when names resolve.
        /// </summary>
        private async Task<TargetTestResult> TestInternetAsync(CancellationToken cancellationToken)
        {
            var settings = _settingsService.Current;

            var pingTask = PingTargetAsync(settings.InternetPingTarget, cancellationToken);
            var dnsResolveTask = ResolveDnsAsync(settings.InternetDnsLookupHost, cancellationToken);

            // Both tasks catch their own errors, so the awaits that follow only read finished
            // results.
            await Task.WhenAll(pingTask, dnsResolveTask).ConfigureAwait(false);

            var (pingOk, lost, avgMs) = await pingTask;
            bool dnsOk = await dnsResolveTask;

            if (!pingOk && !cancellationToken.IsCancellationRequested)
            {
                var (pingOk2, lost2, avgMs2) = await PingTargetAsync(settings.InternetPingFallbackTarget, cancellationToken).ConfigureAwait(false);
                // Fallback figures are kept only when the fallback succeeded; otherwise the
                // primary's loss and average stay.
                if (pingOk2)
                {
                    pingOk = true;
                    lost = lost2;
                    avgMs = avgMs2;
                }
            }

            if (!dnsOk && !cancellationToken.IsCancellationRequested)
            {
                dnsOk = await ResolveDnsAsync(settings.InternetDnsLookupFallbackHost, cancellationToken).ConfigureAwait(false);
            }

            bool success = pingOk || dnsOk;

            // Example: all primary and fallback pings lost but DNS working gives "Ping dropped |
            // DNS resolve OK".
            string pingStatus = lost == PingCount ? "Ping dropped" : $"{avgMs:F0} ms avg, {lost}/{PingCount} lost";
            string dnsStatus = dnsOk ? "DNS resolve OK" : "DNS resolve failed";

            string combinedStatus = $"{pingStatus} | {dnsStatus}";

            return new TargetTestResult
            {
                TargetName = "Internet Reachability",
                TargetAddress = $"{settings.InternetPingTarget} / {settings.InternetDnsLookupHost}",
                IsTested = true,
                IsSkipped = false,
                IsSuccess = success,
                PingsTotal = PingCount,
                PingsLost = lost,
                AverageMs = avgMs,
                DnsResolvedOk = dnsOk,
                StatusMessage = combinedStatus
            };
        }

        /// <summary>
        /// Sends up to PingCount echoes one after another, each with a new Ping; any exception
        /// counts as one lost packet. Cancellation only ends the loop between echoes, so fewer than
        /// PingCount may be sent and lost can stay below PingCount.
        /// </summary>
        private static async Task<(bool Success, int LostPackets, double AverageMs)> PingTargetAsync(
            string host,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(host))
                return (false, PingCount, 0.0);

            int lost = 0;
            long totalRtt = 0;
            int successfulPings = 0;

            for (int i = 0; i < PingCount && !cancellationToken.IsCancellationRequested; i++)
            {
                try
                {
                    using var sender = new Ping();
                    var reply = await sender.SendPingAsync(host, TimeoutMs).ConfigureAwait(false);

                    if (reply.Status == IPStatus.Success)
                    {
                        successfulPings++;
                        totalRtt += reply.RoundtripTime;
                    }
                    else
                    {
                        lost++;
                    }
                }
                catch
                {
                    lost++;
                }
            }

            // Needs at least one reply and at most two losses: 2 of 4 replies passes, 1 of 4
            // fails.
            bool overallSuccess = successfulPings > 0 && lost <= 2;
            // Averages over replies only; RTTs of 20 and 30 ms with two timeouts give 25 ms.
            double avg = successfulPings > 0 ? (double)totalRtt / successfulPings : 0.0;

            return (overallSuccess, lost, avg);
        }

        /// <summary>
        /// Caps the lookup at 3 s, linked to the caller's token. A timeout, cancellation, error or
        /// empty address list all yield false.
        /// </summary>
        private static async Task<bool> ResolveDnsAsync(string hostname, CancellationToken cancellationToken)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(3));

                var entry = await Dns.GetHostEntryAsync(hostname, cts.Token).ConfigureAwait(false);
                return entry.AddressList.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks gateway, then DNS, then internet, and appends only the first hint that applies.
        /// Example: gateway skipped, DNS failed, internet OK gives "Gateway Skipped, DNS Failed,
        /// Internet OK — check DNS settings".
        /// </summary>
        public static string BuildSummaryLine(NetworkTestOverallResult r)
        {
            string gwStatus = r.Gateway.IsSkipped ? "Gateway Skipped" : (r.Gateway.IsSuccess ? "Gateway OK" : "Gateway Failed");
            string dnsStatus = r.Dns.IsSkipped ? "DNS Skipped" : (r.Dns.IsSuccess ? "DNS OK" : "DNS Failed");
            string internetStatus = r.Internet.IsSuccess ? "Internet OK" : "Internet Failed";

            if (!r.Gateway.IsSkipped && !r.Gateway.IsSuccess)
            {
                return $"{gwStatus}, {dnsStatus}, {internetStatus} — check cable / Wi-Fi connection";
            }

            if (!r.Dns.IsSkipped && !r.Dns.IsSuccess)
            {
                return $"{gwStatus}, {dnsStatus}, {internetStatus} — check DNS settings";
            }

            if (!r.Internet.IsSuccess)
            {
                return $"{gwStatus}, {dnsStatus}, {internetStatus} — check upstream router or ISP";
            }

            return $"{gwStatus}, {dnsStatus}, {internetStatus}";
        }
    }
}
