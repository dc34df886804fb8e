using System.Globalization;
using ITMultiTool.Models;
using Microsoft.Management.Infrastructure;
using Microsoft.Win32;

namespace ITMultiTool.Services;

/// <summary>
/// Reads hardware and OS details from CIM and the registry. Each source has its own try/catch, so
/// a class that fails (Win32_Tpm needs elevation, for one) leaves only its own values "Unknown".
/// </summary>
public class HardwareService : IHardwareService
{
    /// <summary>The report leaves out the OEM key line when it reads exactly this text.</summary>
    private const string NoOemKey = "None (or not present in BIOS)";

    /// <summary>SoftwareLicensingProduct's ApplicationID for Windows itself (Office has its own).</summary>
    private const string WindowsApplicationId = "55c92734-d682-4d71-983e-d6ec3f16059f";

    /// <summary>Texts firmware vendors leave in the serial field when nobody filled it in.</summary>
    private static readonly string[] PlaceholderSerials =
    {
        "None", "Default string", "To be filled by O.E.M.", "To be filled by O.E.M", "System Serial Number",
        "Chassis Serial Number", "Base Board Serial Number", "Not Specified", "Not Applicable",
        "Not Available", "N/A", "Default", "Unknown", "Invalid", "123456789", "0123456789"
    };

    public Task<HardwareSpecs> GetHardwareSpecsAsync() => Task.Run(ReadHardwareSpecs);

    private HardwareSpecs ReadHardwareSpecs()
    {
        var specs = new HardwareSpecs();

        try
        {
            var cpus = Query("root\\cimv2", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor");
            if (cpus.Count > 0)
                specs.CpuSummary = string.Join(" + ", cpus.Select(c =>
                    $"{c.GetValueOrDefault("Name") ?? "Unknown CPU"} ({c.GetValueOrDefault("NumberOfCores") ?? "?"} cores, {c.GetValueOrDefault("NumberOfLogicalProcessors") ?? "?"} threads)"));
        }
        catch { }

        try
        {
            var modules = Query("root\\cimv2", "SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, DeviceLocator FROM Win32_PhysicalMemory");
            if (modules.Count > 0)
            {
                ulong Bytes(Dictionary<string, string> m) => ulong.TryParse(m.GetValueOrDefault("Capacity"), out var b) ? b : 0;
                var first = modules[0];
                // ConfiguredClockSpeed is what the modules run at; Speed is only their rating.
                string? speed = new[] { first.GetValueOrDefault("ConfiguredClockSpeed"), first.GetValueOrDefault("Speed") }
                    .FirstOrDefault(s => s is not null and not "0");
                string? type = int.TryParse(first.GetValueOrDefault("SMBIOSMemoryType"), out var t) ? MemoryTypeName(t) : null;
                specs.RamSummary = FormatGb(modules.Sum(m => (double)Bytes(m)))
                    + (type is null ? "" : " " + type)
                    + (speed is null ? "" : $" @ {speed} MT/s");

                // Arrays of another use (flash, video memory) do not hold the RAM slots.
                var arrays = Query("root\\cimv2", "SELECT MemoryDevices, Use FROM Win32_PhysicalMemoryArray")
                    .Where(a => a.GetValueOrDefault("Use") is null or "3");
                int slots = arrays.Sum(a => int.TryParse(a.GetValueOrDefault("MemoryDevices"), out var n) ? n : 0);
                string used = slots > 0 ? $"{modules.Count} of {slots} slots used" : $"{modules.Count} modules";
                specs.RamTopology = used + ": " + string.Join(", ", modules.Select(m =>
                    $"{FormatGb(Bytes(m))} ({m.GetValueOrDefault("DeviceLocator") ?? "?"})"));
            }
        }
        catch { }

        try
        {
            // AdapterRAM is a 32-bit value that caps at 4 GB, so only the name and driver are shown.
            specs.Gpus = Query("root\\cimv2", "SELECT Name, DriverVersion FROM Win32_VideoController")
                .Where(g => g.ContainsKey("Name"))
                .Select(g => g.GetValueOrDefault("DriverVersion") is { } driver ? $"{g["Name"]} (driver {driver})" : g["Name"])
                .ToList();
        }
        catch { }

        try
        {
            var board = Query("root\\cimv2", "SELECT Manufacturer, Product FROM Win32_BaseBoard").FirstOrDefault();
            if (board is not null)
            {
                string name = $"{board.GetValueOrDefault("Manufacturer")} {board.GetValueOrDefault("Product")}".Trim();
                if (name.Length > 0) specs.Motherboard = name;
            }
        }
        catch { }

        try
        {
            var bios = Query("root\\cimv2", "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate, SerialNumber FROM Win32_BIOS").FirstOrDefault();
            if (bios is not null)
            {
                string summary = $"{bios.GetValueOrDefault("Manufacturer")} {bios.GetValueOrDefault("SMBIOSBIOSVersion")}".Trim();
                if (bios.GetValueOrDefault("ReleaseDate") is { } date) summary += $" ({date})";
                if (summary.Length > 0) specs.BiosSummary = summary;
                specs.SerialNumber = CleanSerial(bios.GetValueOrDefault("SerialNumber") ?? "");
            }
        }
        catch { }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            if (key?.GetValue("UEFISecureBootEnabled") is int enabled)
                specs.SecureBootStatus = enabled == 1 ? "Enabled" : "Disabled";
        }
        catch { }

        try
        {
            // Without elevation this namespace refuses the query, and the status stays "Unknown".
            var tpm = Query("root\\cimv2\\Security\\MicrosoftTpm", "SELECT SpecVersion, IsEnabled_InitialValue FROM Win32_Tpm").FirstOrDefault();
            if (tpm is null)
                specs.TpmStatus = "Not present";
            else
            {
                // SpecVersion reads like "2.0, 0, 1.38"; the first part is the TPM version.
                string version = tpm.GetValueOrDefault("SpecVersion")?.Split(',')[0].Trim() ?? "Present";
                specs.TpmStatus = tpm.GetValueOrDefault("IsEnabled_InitialValue") switch
                {
                    "True" => $"{version} (Enabled)",
                    "False" => $"{version} (Disabled)",
                    _ => version
                };
            }
        }
        catch { }

        try
        {
            var battery = Query("root\\cimv2", "SELECT Status, EstimatedChargeRemaining, DesignCapacity, FullChargeCapacity FROM Win32_Battery").FirstOrDefault();
            specs.HasBattery = battery is not null;
            if (battery is not null)
            {
                var parts = new List<string>();
                // Most firmware leaves the capacities empty; the worn-down share is shown when it is there.
                if (ulong.TryParse(battery.GetValueOrDefault("DesignCapacity"), out var design) && design > 0
                    && ulong.TryParse(battery.GetValueOrDefault("FullChargeCapacity"), out var full))
                    parts.Add($"{full * 100 / design}% of design capacity");
                if (battery.GetValueOrDefault("Status") is { } status) parts.Add($"status {status}");
                if (battery.GetValueOrDefault("EstimatedChargeRemaining") is { } charge) parts.Add($"{charge}% charged");
                specs.BatterySummary = parts.Count > 0 ? string.Join(", ", parts) : "Unknown";
            }
        }
        catch { }

        return specs;
    }

    public OsVersionInfo GetOsVersionInfo()
    {
        var info = new OsVersionInfo();

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key is not null)
            {
                string? build = key.GetValue("CurrentBuild")?.ToString();
                string? edition = key.GetValue("ProductName")?.ToString() ?? key.GetValue("EditionID")?.ToString();
                // Windows 11 kept "Windows 10" in ProductName; build 22000 is where 11 begins.
                if (edition is not null && int.TryParse(build, out var buildNumber) && buildNumber >= 22000)
                    edition = edition.Replace("Windows 10", "Windows 11");
                if (!string.IsNullOrWhiteSpace(edition)) info.Edition = edition;
                if (key.GetValue("DisplayVersion")?.ToString() is { Length: > 0 } display) info.DisplayVersion = display;
                if (!string.IsNullOrWhiteSpace(build))
                    info.BuildNumber = key.GetValue("UBR") is int ubr ? $"{build}.{ubr}" : build;
                // InstallDate is a DWORD of Unix seconds; the registry hands it back as a signed int.
                if (key.GetValue("InstallDate") is int installed && installed != 0)
                    info.InstallDate = DateTimeOffset.FromUnixTimeSeconds((uint)installed).LocalDateTime.ToString("yyyy-MM-dd");
            }
        }
        catch { }

        try
        {
            // Only the last five characters of the installed key are ever visible.
            var partial = Query("root\\cimv2", "SELECT ApplicationID, PartialProductKey FROM SoftwareLicensingProduct")
                .FirstOrDefault(p => string.Equals(p.GetValueOrDefault("ApplicationID"), WindowsApplicationId, StringComparison.OrdinalIgnoreCase)
                    && p.ContainsKey("PartialProductKey"));
            if (partial is not null)
                info.InstalledProductKey = "XXXXX-XXXXX-XXXXX-XXXXX-" + partial["PartialProductKey"];
        }
        catch { }

        try
        {
            var service = Query("root\\cimv2", "SELECT OA3xOriginalProductKey FROM SoftwareLicensingService").FirstOrDefault();
            if (service is not null)
                info.OemBiosProductKey = service.GetValueOrDefault("OA3xOriginalProductKey") ?? NoOemKey;
        }
        catch { }

        return info;
    }

    /// <summary>
    /// Placeholders are matched whole and case-insensitively; a serial of zeros alone is one too.
    /// </summary>
    public string CleanSerial(string raw)
    {
        string serial = raw?.Trim() ?? "";
        if (serial.Length == 0 || serial.All(c => c == '0')
            || PlaceholderSerials.Contains(serial, StringComparer.OrdinalIgnoreCase))
            return "Unknown";
        return serial;
    }

    /// <summary>
    /// Runs a whole-class query and copies each instance's non-empty values as trimmed text, so the
    /// session and instances are released before the caller reads them. Throws when CIM fails.
    /// </summary>
    private static List<Dictionary<string, string>> Query(string cimNamespace, string query)
    {
        var rows = new List<Dictionary<string, string>>();
        // A null computer name opens a local session.
        using var session = CimSession.Create(null);
        foreach (var instance in session.QueryInstances(cimNamespace, "WQL", query))
        {
            using (instance)
            {
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in instance.CimInstanceProperties)
                {
                    string? text = property.Value is DateTime date
                        ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : Convert.ToString(property.Value, CultureInfo.InvariantCulture)?.Trim();
                    if (!string.IsNullOrEmpty(text)) row[property.Name] = text;
                }
                rows.Add(row);
            }
        }
        return rows;
    }

    private static string FormatGb(double bytes) => $"{bytes / (1024d * 1024 * 1024):0.#} GB";

    /// <summary>SMBIOS memory type codes of the generations still in service.</summary>
    private static string? MemoryTypeName(int code) => code switch
    {
        18 => "DDR", 19 => "DDR2", 24 => "DDR3", 26 => "DDR4", 29 => "LPDDR3",
        30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5", _ => null
    };
}
