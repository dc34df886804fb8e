/*
 * Lists the machine's drives for a disks tab by splitting what the disk service returns into fixed
 * and removable collections, and exposes flags the view can bind to. The constructor loads once
 * and Refresh reloads. The other commands act on one chosen drive: they launch a system tool, open
 * storage settings, or copy a text summary to the clipboard. Each user-visible outcome is reported
 * through the injected toast callback.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using ITMultiTool.Helpers;
using ITMultiTool.Models;
using ITMultiTool.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ITMultiTool.ViewModels;

public partial class DisksViewModel : ObservableObject
{
    private readonly IDiskService _diskService;
    /// <summary>
    /// Receives a short status message after each command's outcome.
    /// </summary>
    private readonly Action<string> _toastNotifier;

    /// <summary>
    /// Both collections are cleared and refilled in place by LoadDisks, so bindings stay attached
    /// to the same instances.
    /// </summary>
    public ObservableCollection<DiskInfo> FixedDrives { get; } = new();
    public ObservableCollection<DiskInfo> RemovableDrives { get; } = new();

    /// <summary>
    /// The toolkit generates a public HasRemovableDrives property with change notification from
    /// this field.
    /// </summary>
    [ObservableProperty]
    private bool _hasRemovableDrives;

    [ObservableProperty]
    private bool _hasNoDrives;

    public DisksViewModel(IDiskService diskService, Action<string> toastNotifier)
    {
        _diskService = diskService;
        _toastNotifier = toastNotifier;
        LoadDisks();
    }

    [RelayCommand]
    public void Refresh()
    {
        LoadDisks();
        _toastNotifier("Disks refreshed");
    }

    /// <summary>
    /// Clearing first keeps a reload from duplicating entries. Each disk lands in exactly one list,
    /// chosen by IsRemovable, and HasNoDrives is true only when both lists end up empty.
    /// </summary>
    public void LoadDisks()
    {
        FixedDrives.Clear();
        RemovableDrives.Clear();

        var allDisks = _diskService.GetDisks();
        foreach (var d in allDisks)
        {
            if (d.IsRemovable)
                RemovableDrives.Add(d);
            else
                FixedDrives.Add(d);
        }

        HasRemovableDrives = RemovableDrives.Count > 0;
        HasNoDrives = FixedDrives.Count == 0 && RemovableDrives.Count == 0;
    }

    [RelayCommand]
    public void CleanUpDisk(DiskInfo disk)
    {
        if (disk == null) return;
        try
        {
            // Strips a trailing backslash and colon, so "C:\" becomes "C" and cleanmgr receives
            // the argument "/d C".
            var driveLetter = disk.DriveLetter.TrimEnd('\\', ':');
            var psi = new ProcessStartInfo
            {
                FileName = "cleanmgr.exe",
                Arguments = $"/d {driveLetter}",
                UseShellExecute = true
            };
            Process.Start(psi);
            _toastNotifier($"Launched Disk Cleanup for {disk.DriveLetter}");
        }
        catch (Exception ex)
        {
            _toastNotifier($"Failed to launch Cleanup: {ex.Message}");
        }
    }

    [RelayCommand]
    public void OptimizeDisk(DiskInfo disk)
    {
        if (disk == null) return;
        try
        {
            // No drive argument is passed to this process; only the toast names the drive.
            var psi = new ProcessStartInfo
            {
                FileName = "dfrgui.exe",
                UseShellExecute = true
            };
            Process.Start(psi);
            _toastNotifier($"Launched Drive Optimizer for {disk.DriveLetter}");
        }
        catch (Exception ex)
        {
            _toastNotifier($"Failed to launch Optimizer: {ex.Message}");
        }
    }

    [RelayCommand]
    public void OpenStorageSettings()
    {
        try
        {
            // UseShellExecute lets the shell resolve the ms-settings URI; any failure is swallowed
            // and no toast is shown.
            var psi = new ProcessStartInfo("ms-settings:storagesense") { UseShellExecute = true };
            Process.Start(psi);
        }
        catch
        {
            // Ignore
        }
    }

    [RelayCommand]
    public void CopyDisk(DiskInfo disk)
    {
        if (disk == null) return;
        // Sizes and percentages print with one decimal place, and lines are joined with CRLF.
        var text = $"Drive: {disk.DisplayName}\r\n" +
                   $"File System: {disk.FileSystem}\r\n" +
                   $"Capacity: {disk.TotalGb:F1} GB\r\n" +
                   $"Used: {disk.UsedGb:F1} GB ({disk.UsedPercent:F1}%)\r\n" +
                   $"Free: {disk.FreeGb:F1} GB ({disk.FreePercent:F1}%)\r\n" +
                   $"BitLocker: {disk.BitLockerStatus}\r\n" +
                   $"Type: {(disk.IsRemovable ? "Removable" : "Fixed Local")}";

        // The toast appears only when the clipboard write reports success.
        if (ClipboardHelper.TrySetText(text))
        {
            _toastNotifier($"Copied details for {disk.DriveLetter}");
        }
    }
}
