/*
 * Plain data holders for installed software and driver inventory entries. Text fields that lack a
 * value default to "Unknown" or to empty, so a consumer can show them without null checks. A
 * program counts as 64-bit and a driver as signed until something sets otherwise.
 */
using System;

namespace ITMultiTool.Models
{
    public class InstalledProgramItem
    {
        public string DisplayName { get; set; } = string.Empty;
        public string Version { get; set; } = "Unknown";
        public string Publisher { get; set; } = "Unknown";
        public string InstallDate { get; set; } = "Unknown";
        public string UninstallString { get; set; } = string.Empty;
        public string Architecture { get; set; } = "64-bit";
    }

    public class InstalledDriverItem
    {
        public string PublishedName { get; set; } = string.Empty;     // e.g. oem45.inf
        public string OriginalName { get; set; } = string.Empty;      // e.g. nvlddmkm.inf
        public string ClassName { get; set; } = "Unknown";
        public string ProviderName { get; set; } = "Unknown";
        public string DriverDate { get; set; } = "Unknown";
        public string DriverVersion { get; set; } = "Unknown";
        public bool IsSigned { get; set; } = true;
    }
}
