/*
 * Finds the machine's public IP by asking two plain-text lookup services in turn and keeps the
 * latest outcome in Current. The first response that parses as an IP address wins. If neither
 * does, Current becomes an "Unknown" failure result, but a cancel requested by the caller
 * propagates instead.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ITMultiTool.Models;

namespace ITMultiTool.Services
{
    public class PublicIpService : IPublicIpService
    {
        /// <summary>
        /// One static client is shared by all instances; its 5 s timeout matches the per-attempt
        /// cancel below.
        /// </summary>
        private static readonly HttpClient HttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Holds a default PublicIpResult until the first fetch, then is replaced as a whole object
        /// rather than changed in place.
        /// </summary>
        private PublicIpResult _current = new();

        public PublicIpResult Current => _current;

        public async Task<PublicIpResult> FetchPublicIpAsync(CancellationToken cancellationToken = default)
        {
            var attempts = new[]
            {
                new { Url = "https://api.ipify.org", Name = "api.ipify.org" },
                new { Url = "https://ifconfig.me/ip", Name = "ifconfig.me" }
            };

            foreach (var attempt in attempts)
            {
                try
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    cts.CancelAfter(TimeSpan.FromSeconds(5));

                    using var request = new HttpRequestMessage(HttpMethod.Get, attempt.Url);
                    // Set on each request rather than on the shared client's default headers.
                    request.Headers.Add("User-Agent", "curl/8.0");

                    using var response = await HttpClient.SendAsync(request, cts.Token);
                    if (response.IsSuccessStatusCode)
                    {
                        string ipStr = (await response.Content.ReadAsStringAsync(cts.Token)).Trim();
                        // The body is trimmed before parsing. A non-success status, or a body that
                        // is not an address, moves on to the next service without raising an
                        // error.
                        if (IPAddress.TryParse(ipStr, out var validIp))
                        {
                            _current = new PublicIpResult
                            {
                                IpAddress = validIp.ToString(),
                                LastFetched = DateTime.Now,
                                IsSuccess = true,
                                SourceService = attempt.Name,
                                ErrorMessage = null
                            };
                            return _current;
                        }
                    }
                }
                catch when (!cancellationToken.IsCancellationRequested)
                {
                    // Ignore and try the next fallback service; the caller's own cancel propagates
                    // and leaves the previous result in place.
                }
            }

            // Reached only when every service failed without a caller cancel; a null LastFetched
            // marks that no fetch succeeded.
            _current = new PublicIpResult
            {
                IpAddress = "Unknown",
                LastFetched = null,
                IsSuccess = false,
                ErrorMessage = "Unknown (offline or lookup failed)"
            };

            return _current;
        }
    }
}
