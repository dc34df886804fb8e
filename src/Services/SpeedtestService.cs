/*
 * Runs the speed test command-line tool as a hidden child process with JSON output and turns the
 * output into a SpeedtestRecord. FindSpeedtestExe looks for the executable on PATH first, then
 * beside the application. RunSpeedtestAsync returns null when the tool is missing, cancelled or
 * fails. ParseSpeedtestJson fills any missing field with zero or "Unknown". OpenDownloadPage opens
 * the tool's download page in the default browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ITMultiTool.Models;

namespace ITMultiTool.Services
{
    public class SpeedtestService : ISpeedtestService
    {
        public bool IsCliInstalled()
        {
            // Each call launches where.exe again.
            return !string.IsNullOrEmpty(FindSpeedtestExe());
        }

        /// <summary>
        /// Every failure returns null; only a cancel also reports "Speedtest cancelled." through
        /// progress.
        /// </summary>
        public async Task<SpeedtestRecord?> RunSpeedtestAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        {
            string? exePath = FindSpeedtestExe();
            if (string.IsNullOrEmpty(exePath))
            {
                return null;
            }

            progress?.Report("Connecting to speedtest server...");

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "--accept-license --accept-gdpr -f json",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using var process = Process.Start(startInfo);
                if (process == null) return null;

                // On cancel, kills the whole process tree; the registration is disposed when the
                // method returns.
                using var _ = cancellationToken.Register(() =>
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill(entireProcessTree: true);
                        }
                    }
                    catch { /* ignore */ }
                });

                // Reading starts before waiting for exit so a full output pipe cannot stall the
                // child process.
                var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
                await process.WaitForExitAsync(cancellationToken);
                string outputJson = await outputTask;

                return ParseSpeedtestJson(outputJson);
            }
            catch (OperationCanceledException)
            {
                progress?.Report("Speedtest cancelled.");
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Public, so it can parse any saved output. A property of the wrong JSON type makes
        /// GetDouble or GetString throw, which is caught and returns null.
        /// </summary>
        public SpeedtestRecord? ParseSpeedtestJson(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json)) return null;

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                double pingMs = 0;
                double jitterMs = 0;
                if (root.TryGetProperty("ping", out var pingElement))
                {
                    if (pingElement.TryGetProperty("latency", out var latencyProp))
                        pingMs = latencyProp.GetDouble();
                    if (pingElement.TryGetProperty("jitter", out var jitterProp))
                        jitterMs = jitterProp.GetDouble();
                }

                // bandwidth is in bytes per second: convert to Mbps
                // Mbps = (bytes/sec) * 8 bits/byte / 1,000,000
                double downloadMbps = 0;
                if (root.TryGetProperty("download", out var downloadElement) &&
                    downloadElement.TryGetProperty("bandwidth", out var downloadBandwidthProp))
                {
                    // Example: 12,500,000 bytes/s × 8 / 1,000,000 = 100 Mbps.
                    downloadMbps = downloadBandwidthProp.GetDouble() * 8.0 / 1000000.0;
                }

                double uploadMbps = 0;
                if (root.TryGetProperty("upload", out var uploadElement) &&
                    uploadElement.TryGetProperty("bandwidth", out var uploadBandwidthProp))
                {
                    uploadMbps = uploadBandwidthProp.GetDouble() * 8.0 / 1000000.0;
                }

                string serverName = "Unknown";
                string serverLocation = "Unknown";
                if (root.TryGetProperty("server", out var serverElement))
                {
                    if (serverElement.TryGetProperty("name", out var serverNameProp))
                        serverName = serverNameProp.GetString() ?? "Unknown";
                    if (serverElement.TryGetProperty("location", out var serverLocationProp))
                        serverLocation = serverLocationProp.GetString() ?? "Unknown";
                }

                return new SpeedtestRecord
                {
                    Timestamp = DateTime.Now,
                    DownloadMbps = downloadMbps,
                    UploadMbps = uploadMbps,
                    PingMs = pingMs,
                    JitterMs = jitterMs,
                    ServerName = serverName,
                    ServerLocation = serverLocation,
                    ToolUsed = "Official Ookla CLI"
                };
            }
            catch
            {
                return null;
            }
        }

        public void OpenDownloadPage()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "https://www.speedtest.net/apps/cli",
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Reads only the first line of where.exe output, which holds the first match, and waits up
        /// to 1 s for the process to exit.
        /// </summary>
        private static string? FindSpeedtestExe()
        {
            // 1. Check PATH via where.exe
            try
            {
                var whereStart = new ProcessStartInfo
                {
                    FileName = "where.exe",
                    Arguments = "speedtest.exe",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(whereStart);
                if (proc != null)
                {
                    string? line = proc.StandardOutput.ReadLine();
                    proc.WaitForExit(1000);
                    if (!string.IsNullOrEmpty(line) && File.Exists(line))
                    {
                        return line;
                    }
                }
            }
            catch { /* silently fallback */ }

            // 2. Check application base directory
            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "speedtest.exe");
            // Fallback used when PATH has no match or where.exe could not run.
            if (File.Exists(localPath))
            {
                return localPath;
            }

            return null;
        }
    }
}
