/*
 * Backs a drive, partition, file and folder sanitizing screen: it lists targets from the wipe
 * service, tracks the chosen target and algorithm, and runs one wipe at a time after a
 * confirmation dialog. Selecting a target drives the system-drive lock state, and every target
 * reload passes through LoadTargets, which also runs when the mode changes and after each wipe. A
 * wipe streams progress reports into Progress, can be cancelled through a per-run token plus a
 * direct service abort, and on return stores the certificate so it can be shown, exported to a
 * text file or copied to the clipboard.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ITMultiTool.Models;
using ITMultiTool.Services;
using ITMultiTool.Views;
using ITMultiTool.Helpers;

namespace ITMultiTool.ViewModels;

public partial class SanitizerViewModel : ObservableObject
{
    /// <summary>
    /// Does the enumeration, target creation, wipe execution and abort; the view model keeps only
    /// UI state.
    /// </summary>
    private readonly IDiskWipeService _wipeService;
    /// <summary>
    /// Receives every status message shown to the user, including successes, failures and aborts.
    /// </summary>
    private readonly Action<string> _toastNotifier;
    /// <summary>
    /// Non-null only while StartWipeAsync is running, so AbortWipe does nothing when no wipe is in
    /// progress.
    /// </summary>
    private CancellationTokenSource? _wipeCts;

    /// <summary>
    /// Changing this reloads the target list through OnSelectedTargetModeChanged.
    /// </summary>
    [ObservableProperty]
    private TargetMode _selectedTargetMode = TargetMode.PhysicalDrive;

    [ObservableProperty]
    private ObservableCollection<SanitizerTarget> _targets = new();

    [ObservableProperty]
    private SanitizerTarget? _selectedTarget;

    [ObservableProperty]
    private ObservableCollection<WipeAlgorithmItem> _algorithms = new();

    [ObservableProperty]
    private WipeAlgorithmItem? _selectedAlgorithm;

    /// <summary>
    /// Set only by OnSelectedTargetChanged, so it always follows the currently selected target.
    /// </summary>
    [ObservableProperty]
    private bool _isSystemDriveLocked;

    [ObservableProperty]
    private string _systemDriveLockMessage = string.Empty;

    [ObservableProperty]
    private bool _isWiping;

    [ObservableProperty]
    private WipeProgressReport _progress = new();

    /// <summary>
    /// LastCertificate, CertificateText and HasCertificate are filled together after a wipe returns
    /// a certificate.
    /// </summary>
    [ObservableProperty]
    private SanitizationCertificate? _lastCertificate;

    [ObservableProperty]
    private string _certificateText = string.Empty;

    [ObservableProperty]
    private bool _hasCertificate;

    public SanitizerViewModel(IDiskWipeService wipeService, Action<string> toastNotifier)
    {
        _wipeService = wipeService;
        _toastNotifier = toastNotifier;

        // Populate standard algorithms
        Algorithms = new ObservableCollection<WipeAlgorithmItem>
        {
            new WipeAlgorithmItem
            {
                Algorithm = WipeAlgorithm.QuickZero,
                Name = "Quick Zero (DD-Style Single Pass)",
                ShortDescription = "Fastest overwrite pass writing binary zeros across all sectors.",
                DetailedExplanation = "Streams binary zeros (0x00) sequentially across all accessible sectors. Destroys all partition tables, file systems, and directory headers. Best for quick turnaround sanitization where hardware-level forensics are not a threat."
            },
            new WipeAlgorithmItem
            {
                Algorithm = WipeAlgorithm.CryptoRandom,
                Name = "Cryptographic Random (PRNG Overwrite)",
                ShortDescription = "Overwrites with cryptographically secure random bytes.",
                DetailedExplanation = "Uses a Cryptographically Secure Pseudo-Random Number Generator (CSPRNG) to write high-entropy random byte streams across every sector. Prevents any residual magnetic or electrical charge patterns from being deduced."
            },
            new WipeAlgorithmItem
            {
                Algorithm = WipeAlgorithm.DoD_3Pass,
                Name = "DoD 5220.22-M (E) (3-Pass Military Standard)",
                ShortDescription = "Pass 1: Zeros, Pass 2: Ones, Pass 3: Random + Verify.",
                DetailedExplanation = "The classic Department of Defense media sanitization standard. Executes 3 complete sequential passes: Pass 1 writes binary zeros (0x00), Pass 2 writes binary ones (0xFF), and Pass 3 overwrites with random pseudo-noise followed by a verification scan."
            },
            new WipeAlgorithmItem
            {
                Algorithm = WipeAlgorithm.NistClear,
                Name = "NIST SP 800-88 Rev. 1: Clear",
                ShortDescription = "Logical overwrite of all addressable locations with verification.",
                DetailedExplanation = "Complies with NIST 800-88 'Clear' requirements. Applies logical techniques to overwrite storage space across all user-accessible locations with data patterns, verified with a sample read-back pass. Protected against simple non-invasive recovery tools."
            },
            new WipeAlgorithmItem
            {
                Algorithm = WipeAlgorithm.NistPurge,
                Name = "NIST SP 800-88 Rev. 1: Purge (SATA/NVMe Sanitize)",
                ShortDescription = "Executes native controller firmware hardware erase/crypto commands.",
                DetailedExplanation = "Invokes internal SSD/HDD controller commands: ATA Sanitize/Secure Erase for SATA, or NVMe Sanitize / Format (User Data Erase & Cryptographic Scramble). Purges data from over-provisioned areas, bad blocks, and flash NAND cells directly at the controller firmware level."
            },
            new WipeAlgorithmItem
            {
                Algorithm = WipeAlgorithm.Gutmann,
                Name = "Peter Gutmann Method (35-Pass Maximum Overwrite)",
                ShortDescription = "Extreme 35-pass overwrite designed for legacy magnetic MFM/RLL media.",
                DetailedExplanation = "Executes 35 tailored overwrite passes cycling through specific encoded bit patterns and random noise. Originally designed in 1996 to counter magnetic force microscopy on legacy drives. Extremely thorough, but very slow on modern high-capacity drives."
            }
        };

        // Set before LoadTargets, so a default algorithm is already chosen when the first target
        // is selected.
        SelectedAlgorithm = Algorithms[0]; // Default to Quick Zero
        LoadTargets();
    }

    partial void OnSelectedTargetModeChanged(TargetMode value)
    {
        // Reloading discards any single file or folder target picked through the dialogs.
        LoadTargets();
    }

    partial void OnSelectedTargetChanged(SanitizerTarget? value)
    {
        // A null selection clears the lock, so emptying the list also unlocks the screen.
        if (value != null && value.IsSystemDrive)
        {
            IsSystemDriveLocked = true;
            // A target-specific LockoutReason replaces the generic message when one is present.
            SystemDriveLockMessage = string.IsNullOrEmpty(value.LockoutReason) 
                ? "SYSTEM DRIVE LOCKED: Windows cannot destroy its own boot drive while running. Boot to Windows PE or Linux to sanitize this drive." 
                : value.LockoutReason;
        }
        else
        {
            IsSystemDriveLocked = false;
            SystemDriveLockMessage = string.Empty;
        }
    }

    [RelayCommand]
    public void LoadTargets()
    {
        Targets.Clear();
        // Clearing the selection runs OnSelectedTargetChanged with null, which resets the lock
        // before the new list is built.
        SelectedTarget = null;

        // Only these two modes query the service; for any other mode the list stays empty and
        // nothing is selected.
        if (SelectedTargetMode == TargetMode.PhysicalDrive)
        {
            foreach (var drive in _wipeService.GetPhysicalDrives())
            {
                Targets.Add(drive);
            }
        }
        else if (SelectedTargetMode == TargetMode.Partition)
        {
            foreach (var part in _wipeService.GetPartitions())
            {
                Targets.Add(part);
            }
        }

        if (Targets.Count > 0)
        {
            // Prefers the first non-system entry; for example, with [system disk, data disk] the
            // data disk is selected, and only when every entry is a system drive is the first one
            // selected and locked.
            SelectedTarget = Targets.FirstOrDefault(t => !t.IsSystemDrive) ?? Targets[0];
        }
    }

    [RelayCommand]
    public void SelectFileTarget()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select File to Shred Permanently",
            Filter = "All Files (*.*)|*.*",
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            // The flag is false here and true in SelectFolderTarget, matching the kind of path the
            // dialog returned.
            var target = _wipeService.CreateFileFolderTarget(dialog.FileName, false);
            // The list is replaced by this single entry; the next LoadTargets call brings back the
            // drive or partition list.
            Targets.Clear();
            Targets.Add(target);
            SelectedTarget = target;
        }
    }

    [RelayCommand]
    public void SelectFolderTarget()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select Folder to Shred Recursively"
        };

        if (dialog.ShowDialog() == true)
        {
            var target = _wipeService.CreateFileFolderTarget(dialog.FolderName, true);
            Targets.Clear();
            Targets.Add(target);
            SelectedTarget = target;
        }
    }

    [RelayCommand]
    public async Task StartWipeAsync(System.Windows.Window? owner)
    {
        // Blocks a second run while the awaited wipe is still in progress, and blocks runs with
        // nothing selected.
        if (IsWiping || SelectedTarget == null) return;

        // Checked again here because the lock banner alone does not stop the command from running.
        if (SelectedTarget.IsSystemDrive)
        {
            System.Windows.MessageBox.Show(
                "SYSTEM DRIVE LOCKED: Windows cannot destroy its own boot drive while running. Boot to Windows PE or Linux to sanitize this drive.",
                "Action Prohibited",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return;
        }

        // Falls back to QuickZero when no algorithm is selected.
        var algo = SelectedAlgorithm?.Algorithm ?? WipeAlgorithm.QuickZero;

        // Open nuclear-themed double-confirmation dialog
        var confirmWindow = new NuclearConfirmDialog(SelectedTarget, algo)
        {
            Owner = owner
        };

        // ShowDialog returns a nullable bool, so a closed or cancelled dialog (false or null) ends
        // the command before any state changes.
        if (confirmWindow.ShowDialog() != true) return; // User canceled

        IsWiping = true;
        // Hides the previous certificate during the run; CertificateText and LastCertificate keep
        // their old values until a new certificate arrives.
        HasCertificate = false;
        Progress = new WipeProgressReport
        {
            PassDescription = "Initializing target geometry and locking handles..."
        };

        // A new source is created for each run so an earlier cancellation cannot affect this one.
        _wipeCts = new CancellationTokenSource();

        try
        {
            // Progress<T> posts callbacks to the context captured here, so Progress is replaced on
            // the thread that started the wipe.
            var progressHandler = new Progress<WipeProgressReport>(p =>
            {
                Progress = p;
            });

            var certificate = await _wipeService.ExecuteWipeAsync(SelectedTarget, algo, progressHandler, _wipeCts.Token);
            
            // A null result produces only a neutral message and leaves the certificate hidden.
            if (certificate != null)
            {
                LastCertificate = certificate;
                CertificateText = certificate.ToFormattedReport();
                HasCertificate = true;
                // A run whose read-back failed still returns its certificate, marked FAILED.
                _toastNotifier(certificate.Status.StartsWith("SUCCESS", StringComparison.Ordinal)
                    ? "Target sanitization completed successfully"
                    : $"Sanitization finished: {certificate.Status}");
            }
            else
            {
                _toastNotifier("Sanitization completed or ended.");
            }
        }
        catch (OperationCanceledException)
        {
            _toastNotifier("Wipe aborted by operator.");
            // Changes a field of the current report object rather than assigning a new one to
            // Progress.
            Progress.PassDescription = "ABORTED BY OPERATOR";
        }
        catch (Exception ex)
        {
            // Any other failure is shown in a blocking dialog and also sent as a toast.
            System.Windows.MessageBox.Show($"Wipe failed: {ex.Message}", "Error During Sanitization", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            _toastNotifier($"Sanitization failed: {ex.Message}");
        }
        finally
        {
            // Runs on success, cancellation and failure, so the screen always leaves the wiping
            // state and the token is dropped.
            IsWiping = false;
            _wipeCts = null;
            // Reloading after the wipe resets the selection and lock state and replaces a file or
            // folder target with the mode's list.
            LoadTargets();
        }
    }

    [RelayCommand]
    public void AbortWipe()
    {
        // The IsCancellationRequested check makes repeated abort clicks send only one cancel and
        // one toast.
        if (_wipeCts != null && !_wipeCts.IsCancellationRequested)
        {
            _wipeCts.Cancel();
            // The service is also told directly, in addition to the token passed to
            // ExecuteWipeAsync.
            _wipeService.AbortWipe();
            _toastNotifier("Aborting wipe operation immediately...");
        }
    }

    [RelayCommand]
    public void ExportCertificate()
    {
        // Both values are needed: the text is written to the file and the certificate ID goes into
        // the suggested file name.
        if (string.IsNullOrEmpty(CertificateText) || LastCertificate == null) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"Sanitization-Certificate-{LastCertificate.CertificateId}.txt",
            Filter = "Text Certificate (*.txt)|*.txt|All Files (*.*)|*.*",
            DefaultExt = ".txt"
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                // Overwrites an existing file with the same name; write errors are reported as a
                // toast instead of propagating.
                File.WriteAllText(dialog.FileName, CertificateText);
                _toastNotifier($"Certificate exported to {Path.GetFileName(dialog.FileName)}");
            }
            catch (Exception ex)
            {
                _toastNotifier($"Failed to save certificate: {ex.Message}");
            }
        }
    }

    [RelayCommand]
    public void CopyCertificate()
    {
        // The toast appears only when TrySetText returns true; when it returns false, nothing is
        // reported.
        if (!string.IsNullOrEmpty(CertificateText) && ClipboardHelper.TrySetText(CertificateText))
        {
            _toastNotifier("Sanitization Certificate copied to clipboard");
        }
    }
}
