/*
 * Scans installed programs and drivers through an inventory service, keeps each full result in a
 * private list, and exposes filtered copies in observable collections for binding. Each load
 * replaces its full list and then reruns the matching filter; editing a filter text reruns only
 * that filter against the list already held. Exports always write the full lists, not the filtered
 * views, to a CSV file chosen in a save dialog. The remaining commands ask the services to open
 * system pages or start external tools elevated, and outcomes are reported through the toast
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ITMultiTool.Models;
using ITMultiTool.Services;
using Microsoft.Win32;

namespace ITMultiTool.ViewModels;

public partial class SoftwareAndDriversViewModel : ObservableObject
{
    private readonly IInventoryService _inventoryService;
    private readonly ISysinternalsService _sysinternalsService;
    /// <summary>
    /// Every user-facing message from loads, exports and launches goes through this callback, which
    /// the caller supplies.
    /// </summary>
    private readonly Action<string> _toastNotifier;

    /// <summary>
    /// Empty until the first successful scan; a failed scan leaves whatever list was there before.
    /// </summary>
    private List<InstalledProgramItem> _allPrograms = new();
    private List<InstalledDriverItem> _allDrivers = new();

    /// <summary>
    /// Get-only so bound views keep one instance; filtering clears and refills it instead of
    /// replacing it.
    /// </summary>
    public ObservableCollection<InstalledProgramItem> FilteredPrograms { get; } = new();
    public ObservableCollection<InstalledDriverItem> FilteredDrivers { get; } = new();

    [ObservableProperty]
    private string _programFilterText = string.Empty;

    [ObservableProperty]
    private string _driverFilterText = string.Empty;

    [ObservableProperty]
    private bool _isLoadingPrograms;

    [ObservableProperty]
    private bool _isLoadingDrivers;

    /// <summary>
    /// Overwritten in turn by the scan status text, then either the filter counts or an error
    /// message.
    /// </summary>
    [ObservableProperty]
    private string _programCountSummary = "Not loaded yet";

    [ObservableProperty]
    private string _driverCountSummary = "Not loaded yet";

    public SoftwareAndDriversViewModel(
        IInventoryService inventoryService,
        ISysinternalsService sysinternalsService,
        Action<string> toastNotifier)
    {
        _inventoryService = inventoryService;
        _sysinternalsService = sysinternalsService;
        _toastNotifier = toastNotifier;
    }

    /// <summary>
    /// Refilters the cached list only; no rescan happens when the text changes.
    /// </summary>
    partial void OnProgramFilterTextChanged(string value) => ApplyProgramFilter();

    partial void OnDriverFilterTextChanged(string value) => ApplyDriverFilter();

    [RelayCommand] public async Task LoadProgramsAsync()
    {
        // A call made while a scan is still running returns at once instead of starting a second
        // one.
        if (IsLoadingPrograms) return;
        IsLoadingPrograms = true;
        ProgramCountSummary = "Scanning installed applications...";

        try
        {
            // If this throws, the assignment never happens, so the earlier list and the filtered
            // collection stay as they were.
            _allPrograms = await _inventoryService.GetInstalledProgramsAsync();
            // Besides refilling the view, this replaces the scanning message with the final count
            // summary.
            ApplyProgramFilter();
            _toastNotifier($"Found {_allPrograms.Count} installed programs");
        }
        catch (Exception ex)
        {
            // Failure is shown only in the summary line; no toast is raised.
            ProgramCountSummary = "Failed to scan programs: " + ex.Message;
        }
        finally
        {
            // Cleared even after a failure so that a later scan is not blocked by the guard above.
            IsLoadingPrograms = false;
        }
    }

    [RelayCommand] public async Task LoadDriversAsync()
    {
        if (IsLoadingDrivers) return;
        IsLoadingDrivers = true;
        DriverCountSummary = "Enumerating OEM & 3rd-party drivers...";

        try
        {
            // Same failure behaviour as the program scan: on an exception the previous driver list
            // is kept.
            _allDrivers = await _inventoryService.GetInstalledDriversAsync();
            ApplyDriverFilter();
            _toastNotifier($"Found {_allDrivers.Count} installed drivers");
        }
        catch (Exception ex)
        {
            DriverCountSummary = "Failed to enumerate drivers: " + ex.Message;
        }
        finally
        {
            IsLoadingDrivers = false;
        }
    }

    private void ApplyProgramFilter()
    {
        FilteredPrograms.Clear();
        // Trimming makes a whitespace-only filter count as empty, which shows every program.
        var filter = ProgramFilterText.Trim();

        // Case-insensitive substring match on name, publisher or version; for example a filter of
        // "2.1" keeps a program whose version is "12.1.0".
        var filtered = string.IsNullOrEmpty(filter)
            ? _allPrograms
            : _allPrograms.Where(p => p.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                   || p.Publisher.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                   || p.Version.Contains(filter, StringComparison.OrdinalIgnoreCase));

        // The lazy Where query is evaluated here, while the collection is refilled.
        foreach (var p in filtered) FilteredPrograms.Add(p);

        // With a filter of 3 matches out of 120 programs this reads "Showing 3 of 120
        // applications".
        ProgramCountSummary = string.IsNullOrEmpty(filter)
            ? $"{_allPrograms.Count} applications installed"
            : $"Showing {FilteredPrograms.Count} of {_allPrograms.Count} applications";
    }

    private void ApplyDriverFilter()
    {
        FilteredDrivers.Clear();
        var filter = DriverFilterText.Trim();

        var filtered = string.IsNullOrEmpty(filter)
            ? _allDrivers
            : _allDrivers.Where(d => d.ClassName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                  || d.ProviderName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                  || d.PublishedName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                  || d.OriginalName.Contains(filter, StringComparison.OrdinalIgnoreCase));

        foreach (var d in filtered) FilteredDrivers.Add(d);

        DriverCountSummary = string.IsNullOrEmpty(filter)
            ? $"{_allDrivers.Count} 3rd-party drivers installed"
            : $"Showing {FilteredDrivers.Count} of {_allDrivers.Count} drivers";
    }

    [RelayCommand] public void ExportPrograms()
    {
        // The check covers both a scan that never ran and one that found nothing.
        if (_allPrograms.Count == 0)
        {
            _toastNotifier("Scan programs first before exporting.");
            return;
        }

        // The suggested name joins the host name and today's date in year-month-day form.
        var dlg = new SaveFileDialog
        {
            FileName = $"{Environment.MachineName}-InstalledApps-{DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "CSV File (*.csv)|*.csv|Text File (*.txt)|*.txt"
        };

        // ShowDialog returns a nullable bool, so cancelling or closing the dialog writes nothing.
        if (dlg.ShowDialog() == true)
        {
            var sb = new StringBuilder();
            sb.AppendLine("DisplayName,Version,Publisher,InstallDate,Architecture");
            foreach (var p in _allPrograms)
            {
                // Every field is wrapped in quotes with inner quotes doubled, so commas inside a
                // value stay in one column.
                sb.AppendLine($"\"{EscapeCsv(p.DisplayName)}\",\"{EscapeCsv(p.Version)}\",\"{EscapeCsv(p.Publisher)}\",\"{EscapeCsv(p.InstallDate)}\",\"{EscapeCsv(p.Architecture)}\"");
            }
            // Errors from the write, such as a locked file or missing access, end in a toast
            // rather than propagating out of the command.
            try
            {
                // Encoding.UTF8 makes WriteAllText emit a byte-order mark at the start of the
                // file.
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                _toastNotifier($"Exported {_allPrograms.Count} apps to CSV");
            }
            catch (Exception ex)
            {
                _toastNotifier($"Export failed: {ex.Message}");
            }
        }
    }

    [RelayCommand] public void ExportDrivers()
    {
        if (_allDrivers.Count == 0)
        {
            _toastNotifier("Scan drivers first before exporting.");
            return;
        }

        var dlg = new SaveFileDialog
        {
            FileName = $"{Environment.MachineName}-InstalledDrivers-{DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "CSV File (*.csv)|*.csv|Text File (*.txt)|*.txt"
        };

        if (dlg.ShowDialog() == true)
        {
            var sb = new StringBuilder();
            sb.AppendLine("PublishedName,OriginalName,ClassName,ProviderName,DriverVersion,DriverDate,Signed");
            foreach (var d in _allDrivers)
            {
                // IsSigned is written through bool formatting as True or False and needs no
                // escaping.
                sb.AppendLine($"\"{EscapeCsv(d.PublishedName)}\",\"{EscapeCsv(d.OriginalName)}\",\"{EscapeCsv(d.ClassName)}\",\"{EscapeCsv(d.ProviderName)}\",\"{EscapeCsv(d.DriverVersion)}\",\"{EscapeCsv(d.DriverDate)}\",\"{d.IsSigned}\"");
            }
            // As with the program export, write errors end in a toast instead of leaving the
            // command.
            try
            {
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                _toastNotifier($"Exported {_allDrivers.Count} drivers to CSV");
            }
            catch (Exception ex)
            {
                _toastNotifier($"Export failed: {ex.Message}");
            }
        }
    }

    [RelayCommand] public void OpenInstalledAppsSettings()
    {
        // The work is left entirely to the inventory service; any exception it raises is not
        // caught here.
        _inventoryService.OpenInstalledAppsSettings();
    }

    [RelayCommand] public void OpenDeviceManager()
    {
        _inventoryService.OpenDeviceManager();
    }

    // Sysinternals suite launchers
    [RelayCommand] public void LaunchProcessExplorer()
    {
        try
        {
            // The success toast appears only if the launch call returns without throwing; any
            // exception becomes a toast carrying its message.
            _sysinternalsService.LaunchGuiTool("procexp64.exe", null, asAdmin: true);
            _toastNotifier("Launched Process Explorer (Elevated)");
        }
        catch (Exception ex)
        {
            _toastNotifier("Could not launch Process Explorer: " + ex.Message);
        }
    }

    [RelayCommand] public void LaunchAutoruns()
    {
        try
        {
            _sysinternalsService.LaunchGuiTool("autoruns64.exe", null, asAdmin: true);
            _toastNotifier("Launched Autoruns (Elevated Startup Inspector)");
        }
        catch (Exception ex)
        {
            _toastNotifier("Could not launch Autoruns: " + ex.Message);
        }
    }

    [RelayCommand] public void LaunchProcessMonitor()
    {
        try
        {
            _sysinternalsService.LaunchGuiTool("procmon64.exe", null, asAdmin: true);
            _toastNotifier("Launched Process Monitor (Procmon)");
        }
        catch (Exception ex)
        {
            _toastNotifier("Could not launch Process Monitor: " + ex.Message);
        }
    }

    /// <summary>
    /// Doubles each quote, so a"b becomes a""b; callers add the surrounding quotes themselves.
    /// </summary>
    private static string EscapeCsv(string s) => s.Replace("\"", "\"\"");
}
