using ITMultiTool.Models;

namespace ITMultiTool.Services;

public class DiskWipeService : IDiskWipeService
{
    public List<SanitizerTarget> GetPhysicalDrives() => throw new NotImplementedException();
    public List<SanitizerTarget> GetPartitions() => throw new NotImplementedException();
    public SanitizerTarget CreateFileFolderTarget(string path, bool isFolder) => throw new NotImplementedException();
    public Task<SanitizationCertificate?> ExecuteWipeAsync(SanitizerTarget target, WipeAlgorithm algorithm, IProgress<WipeProgressReport> progress, CancellationToken cancellationToken) => throw new NotImplementedException();
    public void AbortWipe() => throw new NotImplementedException();
}
