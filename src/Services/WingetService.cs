using ITMultiTool.Models;

namespace ITMultiTool.Services;

public class WingetService : IWingetService
{
    public bool IsInstalled() => throw new NotImplementedException();
    public Task<WingetScanResult> ScanUpgradesAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<WingetItemStatus?> UpdateAppAsync(WingetAppItem app, IProgress<string>? progress = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public void OpenAppInstallerStorePage() => throw new NotImplementedException();
}
