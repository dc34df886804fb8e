using System;
using System.Diagnostics.Eventing.Reader;
using ITMultiTool.Models;
using Microsoft.Win32;

namespace ITMultiTool.Services
{
    /// <summary>
    /// Reports PC uptime in two flavors:
    ///  – "Kernel session uptime": GetTickCount64, milliseconds since the OS kernel started.
    ///    Because the desktop's Fast Startup feature hibernates the kernel on Shutdown, this
    ///    resets only on Restart / fresh boot.
    ///  – "True uptime": milliseconds since the most recent full cold boot, where cold boot
    ///    = Kernel-Boot event 27 with BootType = 0. We query the System log for that event.
    /// </summary>
    public class UptimeService : IUptimeService
    {
        // Kernel-Boot Event ID 27.
        // BootType property: 0=normal boot, 1=fast-startup resume, 2=hibernate resume.
        private const string Event27Query =
            "*[System[Provider[@Name='Microsoft-Windows-Kernel-Boot'] and (EventID=27)]]";

        /// <summary>
        /// Builds a snapshot: kernel session uptime, Fast Startup setting, the newest boot event,
        /// and the newest full boot, which is the basis for True uptime.
        /// </summary>
        public UptimeInfo GetUptimeInfo()
        {
            var info = new UptimeInfo
            {
                KernelSessionUptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
                FastStartupStatus = ReadFastStartupSetting(),
            };

            try
            {
                // Reads newest first, so the first record read is the latest power-on. The loop
                // stops at the first BootType 0.
                var query = new EventLogQuery("System", PathType.LogName, Event27Query)
                {
                    ReverseDirection = true,
                };

                using var reader = new EventLogReader(query);
                bool sawLatest = false;
                bool sawFullBoot = false;

                EventRecord? rec;
                while ((rec = reader.ReadEvent()) != null)
                {
                    using (rec)
                    {
                        // Records without a parseable first property get -1 and show as "Unknown".
                        // They never count as full boots.
                        int bootType = -1;
                        if (rec.Properties.Count > 0 && rec.Properties[0].Value != null)
                        {
                            if (int.TryParse(rec.Properties[0].Value.ToString(), out int bt))
                                bootType = bt;
                        }

                        // A missing timestamp becomes DateTime.MinValue. A full boot at that value
                        // would make True uptime huge.
                        var ts = rec.TimeCreated ?? DateTime.MinValue;
                        if (!sawLatest)
                        {
                            sawLatest = true;
                            info.LastPowerOn = ts;
                            info.LastPowerOnDisplay = ts.ToString("yyyy-MM-dd HH:mm:ss");
                            info.LastBootType = bootType switch
                            {
                                0 => "Full boot",
                                1 => "Fast Startup resume",
                                2 => "Hibernate resume",
                                _ => "Unknown",
                            };
                        }

                        if (bootType == 0)
                        {
                            sawFullBoot = true;
                            info.LastFullRestart = ts;
                            info.LastFullRestartDisplay = ts.ToString("yyyy-MM-dd HH:mm:ss");
                            break;
                        }
                    }
                }

                if (!sawLatest)
                {
                    info.LastPowerOnDisplay = "Unknown — no Kernel-Boot events found";
                }

                // Boot events exist, but none was a full boot, so the log has rolled past the last
                // cold boot.
                if (!sawFullBoot && sawLatest)
                {
                    info.LastFullRestartDisplay = "Unknown — last full restart is older than the System event log";
                }
            }
            catch (UnauthorizedAccessException)
            {
                info.NeedsElevation = true;
                info.ErrorMessage = "Permission denied reading System event log";
                info.LastFullRestartDisplay = "Unknown — could not determine last full restart from the event log";
            }
            catch
            {
                info.LastFullRestartDisplay = "Unknown — could not determine last full restart from the event log";
            }

            // Computes True uptime right away so the first display is filled in. The UI can call
            // Tick later to refresh without re-querying the log.
            Tick(info);

            // If Fast Startup is on, Shutdown keeps the kernel alive; only Restart resets True uptime.
            // Surface this caveat on the info object so the UI can optionally show a note.
            if (info.FastStartupStatus == "On" && info.LastFullRestart != null && info.LastPowerOn != null)
            {
                var restart = info.LastFullRestart.Value;
                var lastOn = info.LastPowerOn.Value;

                // The note appears only when the last full restart precedes the latest power-on by
                // more than 5 minutes. Below that gap, the two are treated as the same boot.
                if (restart < lastOn.AddMinutes(-5))
                {
                    info.FastStartupNote = "Note: Fast Startup is on, so Shutdown does not reset uptime — only Restart does.";
                }
            }

            return info;
        }

        /// <summary>
        /// Recomputes both uptimes from the current clocks. A restart time in the future, for
        /// example after a clock change, clamps to zero.
        /// </summary>
        public void Tick(UptimeInfo info)
        {
            info.KernelSessionUptime = TimeSpan.FromMilliseconds(Environment.TickCount64);

            if (info.LastFullRestart is not null)
            {
                var span = DateTime.Now - info.LastFullRestart.Value;
                if (span.TotalSeconds < 0) span = TimeSpan.Zero;
                info.TrueUptime = span;
                info.TrueUptimeDisplay = UptimeInfo.FormatTimeSpan(span);
            }
            else
            {
                info.TrueUptime = null;
                info.TrueUptimeDisplay = "Unknown";
            }
        }

        /// <summary>
        /// Returns "On", "Off", "Off (hibernation disabled)" or "Unknown". HibernateEnabled=0 takes
        /// priority, because Fast Startup needs hibernation.
        /// </summary>
        private static string ReadFastStartupSetting()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Power"))
                {
                    // Hibernation disabled at the OS level — FSB cannot be active.
                    if (k?.GetValue("HibernateEnabled") is int hibernate && hibernate == 0)
                    {
                        return "Off (hibernation disabled)";
                    }
                }

                // Check the session manager flag for HiberbootEnabled (FSB toggle).
                using (var power = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Session Manager\Power"))
                {
                    if (power is not null)
                    {
                        var value = power.GetValue("HiberbootEnabled");
                        // Only a DWORD counts. A missing value or one of another type falls
                        // through to "Unknown".
                        if (value is int i)
                        {
                            return i == 1 ? "On" : "Off";
                        }
                    }
                }

                return "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
