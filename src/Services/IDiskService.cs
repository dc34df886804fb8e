using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// Volume inventory for the Disks tab.
/// </summary>
public interface IDiskService
{
    /// <summary>Ready fixed and removable volumes, sorted by drive letter.</summary>
    List<DiskInfo> GetDisks();
}
