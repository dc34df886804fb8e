/*
 * Extracts embedded Sysinternals executables into a per-user folder under local application data,
 * sets each tool's EULA-accepted flag in HKCU, and then starts the tool. It can start a tool as a
 * shell-executed, optionally elevated window, or as a hidden process whose output is captured.
 * Every launch path goes through EnsureToolExtracted first. FindLockedHandlesAsync and
 * ScanBinaryAsync run handle64.exe and sigcheck64.exe through RunCliToolAsync and parse their text
 * output into model objects. Extraction and the registry write are serialized by one static lock
 * shared by all instances. IsSysmonRunning checks the process list first and then the service
 * registry keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ITMultiTool.Models;
using Microsoft.Win32;

namespace ITMultiTool.Services
{
    public sealed class SysinternalsService : ISysinternalsService
    {
        /// <summary>
        /// Static, so concurrent callers on any instance or thread never extract or overwrite the
        /// same file at the same time within this process; clashes with other processes are handled
        /// inside WriteResourceToDisk.
        /// </summary>
        private static readonly object _extractLock = new();

        /// <summary>
        /// Maps an executable name, matched case-insensitively, to the subkey under HKCU
        /// Software\Sysinternals that receives the EULA flag, so the 32- and 64-bit names share one
        /// subkey. A name missing from the map still extracts, but no registry value is written for
        /// it.
        /// </summary>
        private static readonly Dictionary<string, string> _toolRegistryMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["procexp64.exe"] = "Process Explorer",
            ["procexp.exe"] = "Process Explorer",
            ["autoruns64.exe"] = "Autoruns",
            ["autoruns.exe"] = "Autoruns",
            ["procmon64.exe"] = "Process Monitor",
            ["procmon.exe"] = "Process Monitor",
            ["tcpview64.exe"] = "TCPView",
            ["tcpview.exe"] = "TCPView",
            ["sysmon64.exe"] = "Sysmon",
            ["sysmon.exe"] = "Sysmon",
            ["psexec64.exe"] = "PsExec",
            ["psexec.exe"] = "PsExec",
            ["sigcheck64.exe"] = "Sigcheck",
            ["sigcheck.exe"] = "Sigcheck",
            ["handle64.exe"] = "Handle",
            ["handle.exe"] = "Handle"
        };

        /// <summary>
        /// Returns the on-disk path by trying, in order: the exact resource name, then the first
        /// resource whose name ends with the file name, then a file already on disk; if none of
        /// these exists it throws FileNotFoundException. For example, "handle64.exe" is looked up
        /// first as "ITMultiTool.Resources.Sysinternals.handle64.exe".
        /// </summary>
        public string EnsureToolExtracted(string toolFileName)
        {
            var extractDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ITMultiTool", "Sysinternals");
            // CreateDirectory does nothing when the folder already exists, so it runs on every
            // call without a separate check.
            Directory.CreateDirectory(extractDir);

            string outputPath = Path.Combine(extractDir, toolFileName);

            lock (_extractLock)
            {
                // The EULA value is written before the resource lookup, so it is set even when
                // extraction then throws.
                AcceptEulaInRegistry(toolFileName);

                var assembly = Assembly.GetExecutingAssembly();
                string resourceName = "ITMultiTool.Resources.Sysinternals." + toolFileName;

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        // Fallback for when the resource is embedded under a different namespace
                        // prefix; only the name's ending has to match, ignoring case.
                        var availableResources = assembly.GetManifestResourceNames();
                        foreach (var res in availableResources)
                        {
                            if (res.EndsWith(toolFileName, StringComparison.OrdinalIgnoreCase))
                            {
                                using var fallbackStream = assembly.GetManifestResourceStream(res);
                                if (fallbackStream != null)
                                {
                                    WriteResourceToDisk(fallbackStream, outputPath);
                                    return outputPath;
                                }
                            }
                        }

                        // With no matching resource at all, a copy left by an earlier extraction
                        // is still returned.
                        if (File.Exists(outputPath))
                        {
                            return outputPath;
                        }
                        throw new FileNotFoundException($"Sysinternals binary '{toolFileName}' was not found in embedded assembly resources.");
                    }

                    WriteResourceToDisk(stream, outputPath);
                    return outputPath;
                }
            }
        }

        /// <summary>
        /// Skips writing when the target already exists with the same byte length as the resource;
        /// length is the only thing compared. If the file's length cannot be read, the existing
        /// file is kept. An IOException while writing is swallowed only when the file now has the
        /// resource's length; every other failure propagates to EnsureToolExtracted's caller.
        /// </summary>
        private static void WriteResourceToDisk(Stream resourceStream, string targetPath)
        {
            if (File.Exists(targetPath))
            {
                try
                {
                    var info = new FileInfo(targetPath);
                    // A tool that is running holds its executable open, so leaving a same-length
                    // file alone avoids an IOException on relaunch.
                    if (info.Length == resourceStream.Length)
                    {
                        return; // File is already correctly extracted, don't overwrite if it's locked!
                    }
                }
                catch
                {
                    return;
                }
            }

            try
            {
                // FileMode.Create truncates a file of the wrong length, and FileShare.None keeps
                // other openers out until the copy finishes.
                using (var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    resourceStream.CopyTo(fileStream);
                }
            }
            catch (IOException) when (File.Exists(targetPath) && new FileInfo(targetPath).Length == resourceStream.Length)
            {
                // Some other concurrent process wrote it successfully first!
            }
        }

        /// <summary>
        /// Opens or creates the tool's subkey and sets EulaAccepted to DWORD 1. Every exception is
        /// swallowed so a registry failure never blocks a launch; the -accepteula argument added by
        /// the launch methods still applies in that case.
        /// </summary>
        private static void AcceptEulaInRegistry(string toolFileName)
        {
            try
            {
                if (_toolRegistryMap.TryGetValue(toolFileName, out string? subKeyName))
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Sysinternals\" + subKeyName))
                    {
                        key?.SetValue("EulaAccepted", 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch
            {
                // Ignore HKCU registry errors
            }
        }

        /// <summary>
        /// Starts the tool through the shell without waiting for it. UseShellExecute must be true
        /// for the "runas" verb to request elevation, which happens by default because asAdmin
        /// defaults to true. Arguments "-t" become "-accepteula -t"; null or whitespace arguments
        /// become just "-accepteula".
        /// </summary>
        public void LaunchGuiTool(string toolFileName, string? arguments = null, bool asAdmin = true)
        {
            string executablePath = EnsureToolExtracted(toolFileName);
            
            string args = string.IsNullOrWhiteSpace(arguments) ? "-accepteula" : "-accepteula " + arguments;

            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = args,
                UseShellExecute = true
            };

            if (asAdmin)
            {
                startInfo.Verb = "runas";
            }

            Process.Start(startInfo);
        }

        /// <summary>
        /// Runs the tool hidden with both streams redirected and decoded as UTF-16, collecting each
        /// line into a builder with a newline appended. Cancelling ct ends the wait by throwing;
        /// this method does not stop the tool process.
        /// </summary>
        public async Task<SysinternalsCliResult> RunCliToolAsync(string toolFileName, string? arguments, CancellationToken ct = default)
        {
            string executablePath = EnsureToolExtracted(toolFileName);
            
            string args = string.IsNullOrWhiteSpace(arguments) ? "-accepteula" : "-accepteula " + arguments;

            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.Unicode,
                StandardErrorEncoding = Encoding.Unicode
            };

            using var process = new Process { StartInfo = startInfo };
            var outputBuilder = new StringBuilder();
            var errorBuilder = new StringBuilder();

            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null) outputBuilder.AppendLine(e.Data);
            };

            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null) errorBuilder.AppendLine(e.Data);
            };

            process.Start();
            // Both streams are read asynchronously, so a full pipe buffer on either one cannot
            // stall the child while the other is waited on.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // When output is redirected, WaitForExitAsync also waits for both streams to reach
            // end-of-file, so the builders are complete when they are read below.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);

            string cleanOut = CleanOutput(outputBuilder.ToString());
            string cleanErr = CleanOutput(errorBuilder.ToString());

            return new SysinternalsCliResult(process.ExitCode, cleanOut, cleanErr);
        }

        /// <summary>
        /// Removes NUL characters, so "a\0b" becomes "ab"; null or empty input yields an empty
        /// string.
        /// </summary>
        private static string CleanOutput(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            return raw.Replace("\0", string.Empty);
        }

        /// <summary>
        /// Blank input returns an empty list without running handle64.exe. Each output line that
        /// matches the full pattern gives a complete record. A line that only contains "pid:" gives
        /// a partial record.
        /// </summary>
        public async Task<IReadOnlyList<LockedHandleInfo>> FindLockedHandlesAsync(string targetPath, CancellationToken ct = default)
        {
            var results = new List<LockedHandleInfo>();
            if (string.IsNullOrWhiteSpace(targetPath)) return results;

            // Surrounding quotes are removed first so the path can be re-quoted exactly once in
            // the arguments. Trailing backslashes are doubled, or the last one would escape the
            // closing quote.
            string escapedPath = targetPath.Trim().Trim('"');
            // Example: input "C:\Temp\" with quotes becomes C:\Temp\, which has one trailing
            // backslash, so one is appended and the argument becomes "C:\Temp\\".
            escapedPath += new string('\\', escapedPath.Length - escapedPath.TrimEnd('\\').Length);
            string args = $"-nobanner -u \"{escapedPath}\"";

            var result = await RunCliToolAsync("handle64.exe", args, ct).ConfigureAwait(false);
            // Splitting on both CR and LF with RemoveEmptyEntries turns CRLF endings into single
            // lines with no blank entries.
            string[] lines = result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            var regex = new Regex(@"^(?<proc>[\w\.\-]+)\s+pid:\s*(?<pid>\d+)\s+type:\s*(?<type>\w+)\s+(?<user>[^\s]+)\s+(?<handle>[^\s]+)\s+(?<path>.+)$", RegexOptions.IgnoreCase);

            foreach (var line in lines)
            {
                string cleanLine = line.Trim();
                var match = regex.Match(cleanLine);
                if (match.Success)
                {
                    // The group holds only digits, so parsing fails only when the number exceeds
                    // int range, which leaves pid at 0.
                    int.TryParse(match.Groups["pid"].Value, out int pid);
                    results.Add(new LockedHandleInfo
                    {
                        ProcessName = match.Groups["proc"].Value,
                        ProcessId = pid,
                        Type = match.Groups["type"].Value,
                        UserName = match.Groups["user"].Value,
                        HandleId = match.Groups["handle"].Value,
                        FilePath = match.Groups["path"].Value.Trim()
                    });
                }
                else if (cleanLine.Contains("pid:", StringComparison.OrdinalIgnoreCase))
                {
                    // Lax fallback: the process name is the first space-separated token and Type
                    // is fixed to "File". FilePath is the searched path in its escaped form,
                    // including any doubled trailing backslash. UserName and HandleId keep their
                    // defaults.
                    var matchLax = Regex.Match(cleanLine, @"pid:\s*(?<pid>\d+)", RegexOptions.IgnoreCase);
                    if (matchLax.Success && int.TryParse(matchLax.Groups["pid"].Value, out int pid))
                    {
                        // Indexing [0] cannot fail here, because the trimmed line contains "pid:"
                        // and so has at least one token.
                        string procName = cleanLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
                        results.Add(new LockedHandleInfo
                        {
                            ProcessName = procName,
                            ProcessId = pid,
                            Type = "File",
                            FilePath = escapedPath
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Runs on the thread pool and kills the whole process tree. It returns true once Kill
        /// succeeds, even if the process has not exited within the 3000 ms wait. Any exception,
        /// such as an unknown id or denied access, returns false.
        /// </summary>
        public Task<bool> KillProcessAsync(int processId)
        {
            return Task.Run(() =>
            {
                try
                {
                    using var process = Process.GetProcessById(processId);
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(3000);
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// A blank or missing path returns a result whose Verified is "File Not Found" without
        /// running sigcheck. Otherwise the tool runs with -h so hash lines are included in the
        /// output.
        /// </summary>
        public async Task<SigcheckResult> ScanBinaryAsync(string filePath, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return new SigcheckResult { FilePath = filePath, FileName = Path.GetFileName(filePath), Verified = "File Not Found" };
            }

            string fileName = Path.GetFileName(filePath);
            string args = $"-nobanner -h \"{filePath}\"";

            var result = await RunCliToolAsync("sigcheck64.exe", args, ct).ConfigureAwait(false);
            string[] lines = result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // These defaults are what the result carries for any field whose key never appears in
            // the output.
            string verified = "Unknown";
            string date = string.Empty;
            string publisher = string.Empty;
            string company = string.Empty;
            string description = string.Empty;
            string product = string.Empty;
            string version = string.Empty;
            string arch = string.Empty;
            string md5 = string.Empty;
            string sha1 = string.Empty;
            string sha256 = string.Empty;

            foreach (var l in lines)
            {
                var trimmed = l.Trim();
                int colonIdx = trimmed.IndexOf(':');
                // Each line is split at its first colon only, so "Signing date: 10:15 AM" gives
                // the key "Signing date" and the value "10:15 AM". A path line such as "c:\x.exe:"
                // gives the key "c", which matches nothing and is ignored. When a key appears
                // twice, the later line wins.
                if (colonIdx > 0)
                {
                    string key = trimmed.Substring(0, colonIdx).Trim();
                    string val = trimmed.Substring(colonIdx + 1).Trim();

                    if (string.Equals(key, "Verified", StringComparison.OrdinalIgnoreCase))
                        verified = val;
                    else if (string.Equals(key, "Signing date", StringComparison.OrdinalIgnoreCase))
                        date = val;
                    else if (string.Equals(key, "Publisher", StringComparison.OrdinalIgnoreCase))
                        publisher = val;
                    else if (string.Equals(key, "Company", StringComparison.OrdinalIgnoreCase))
                        company = val;
                    else if (string.Equals(key, "Description", StringComparison.OrdinalIgnoreCase))
                        description = val;
                    else if (string.Equals(key, "Product", StringComparison.OrdinalIgnoreCase))
                        product = val;
                    else if (string.Equals(key, "File version", StringComparison.OrdinalIgnoreCase))
                        version = val;
                    else if (string.Equals(key, "MachineType", StringComparison.OrdinalIgnoreCase))
                        arch = val;
                    else if (string.Equals(key, "MD5", StringComparison.OrdinalIgnoreCase))
                        md5 = val;
                    else if (string.Equals(key, "SHA1", StringComparison.OrdinalIgnoreCase))
                        sha1 = val;
                    else if (string.Equals(key, "SHA256", StringComparison.OrdinalIgnoreCase))
                        sha256 = val;
                }
            }

            return new SigcheckResult
            {
                FilePath = filePath,
                FileName = fileName,
                Verified = verified,
                SigningDate = date,
                Publisher = publisher,
                Company = company,
                Description = description,
                Product = product,
                FileVersion = version,
                MachineType = arch,
                Md5 = md5,
                Sha1 = sha1,
                Sha256 = sha256
            };
        }

        /// <summary>
        /// Returns true if a process named sysmon or sysmon64 is running, or if either Sysmon
        /// service key exists under HKLM, so an installed but stopped service also counts. An
        /// exception in either check is ignored and the next check runs.
        /// </summary>
        public bool IsSysmonRunning()
        {
            try
            {
                var processes = Process.GetProcesses();
                foreach (var p in processes)
                {
                    if (p.ProcessName.Equals("sysmon", StringComparison.OrdinalIgnoreCase) ||
                        p.ProcessName.Equals("sysmon64", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch { }

            try
            {
                // The Sysmon key is opened only when Sysmon64 is absent, and whichever key opened
                // is disposed.
                using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Sysmon64") ??
                                Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Sysmon");
                if (key != null) return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Opens Event Viewer on the Sysmon operational channel. If that start throws, plain
        /// eventvwr.msc is opened with no channel, and an exception from that second attempt
        /// propagates.
        /// </summary>
        public void OpenSysmonEventLog()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "eventvwr.exe",
                    Arguments = "/c:Microsoft-Windows-Sysmon/Operational",
                    UseShellExecute = true
                });
            }
            catch
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "eventvwr.msc",
                    UseShellExecute = true
                });
            }
        }

        /// <summary>
        /// Starts PsExec elevated, with -s for the System account and -i for the interactive
        /// desktop, to open cmd.exe. It passes -accepteula itself because it does not go through
        /// LaunchGuiTool.
        /// </summary>
        public void LaunchPsexecSystemShell()
        {
            string psExecPath = EnsureToolExtracted("psexec64.exe");
            
            var startInfo = new ProcessStartInfo
            {
                FileName = psExecPath,
                Arguments = "-accepteula -i -s cmd.exe",
                UseShellExecute = true,
                Verb = "runas"
            };

            Process.Start(startInfo);
        }
    }
}
