/*
 * Wraps three Windows network repairs as shell commands run through ElevatedRunner and returns
 * their CommandResult. The DNS flush runs unelevated and swaps in a friendly message on success.
 * The other two chain their steps in one cmd.exe /c line, so a single elevated launch covers both
 * steps.
 */
using System;
using System.Threading.Tasks;
using ITMultiTool.Helpers;

namespace ITMultiTool.Services
{
    public class QuickActionService : IQuickActionService
    {
        public async Task<CommandResult> FlushDnsAsync()
        {
            // ipconfig /flushdns does not need Administrator privileges
            var result = await ElevatedRunner.RunStandardAsync("ipconfig.exe", "/flushdns");
            if (result.Success)
            {
                return new CommandResult(true, "Successfully flushed the DNS Resolver Cache.", 0);
            }
            return result;
        }

        public async Task<CommandResult> ReleaseRenewIpAsync(string adapterName = "")
        {
            // Releasing and renewing DHCP needs elevation.
            string arg;
            // With no adapter named, every adapter is released and renewed; "&" runs the renew
            // even if the release fails.
            if (string.IsNullOrWhiteSpace(adapterName))
            {
                arg = "/c ipconfig /release & ipconfig /renew";
            }
            else
            {
                // Double quotes are removed so the name can sit inside one quoted argument; for
                // example, Wi-Fi "2" becomes Wi-Fi 2.
                string safeName = adapterName.Replace("\"", "");
                arg = $"/c ipconfig /release \"{safeName}\" & ipconfig /renew \"{safeName}\"";
            }

            return await ElevatedRunner.RunElevatedAsync("cmd.exe", arg);
        }

        public async Task<CommandResult> RestartAdapterAsync(string adapterName)
        {
            // Returns exit code -1 without launching anything.
            if (string.IsNullOrWhiteSpace(adapterName))
            {
                return new CommandResult(false, "No adapter selected.", -1);
            }

            string safeName = adapterName.Replace("\"", "");
            // Disables the adapter, waits 2 s, then enables it; because of "&", the enable runs
            // even if the disable failed.
            string arg = $"/c netsh interface set interface name=\"{safeName}\" admin=disable & timeout /t 2 /nobreak >nul & netsh interface set interface name=\"{safeName}\" admin=enable";
            
            return await ElevatedRunner.RunElevatedAsync("cmd.exe", arg);
        }
    }
}
