using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// Lists sanitizer targets and overwrites them, returning a certificate of the run.
/// </summary>
public interface IDiskWipeService
{
    /// <summary>Every physical disk, the boot or system disk marked as locked.</summary>
    List<SanitizerTarget> GetPhysicalDrives();

    /// <summary>Every ready fixed or removable volume, the Windows volume marked as locked.</summary>
    List<SanitizerTarget> GetPartitions();

    /// <summary>A target for one file, or a folder shredded with everything under it.</summary>
    SanitizerTarget CreateFileFolderTarget(string path, bool isFolder);

    /// <summary>
    /// Overwrites the target with the algorithm's passes, verifies the last pass by reading it
    /// back, and returns the certificate. Cancellation throws OperationCanceledException.
    /// </summary>
    Task<SanitizationCertificate?> ExecuteWipeAsync(
        SanitizerTarget target,
        WipeAlgorithm algorithm,
        IProgress<WipeProgressReport> progress,
        CancellationToken cancellationToken);

    /// <summary>Stops a running wipe between writes.</summary>
    void AbortWipe();
}
