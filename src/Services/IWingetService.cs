using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// winget 업그레이드 스캔 + 항목별 업그레이드 실행.
/// </summary>
public interface IWingetService
{
    /// <summary>winget 설치 여부.</summary>
    bool IsInstalled();

    /// <summary>
    /// 업그레이드 가능한 앱 목록 스캔.
    /// </summary>
    Task<WingetScanResult> ScanUpgradesAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>항목별 업그레이드 실행.</summary>
    Task<WingetItemStatus?> UpdateAppAsync(
        WingetAppItem app,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>스토어의 App Installer 페이지 열기.</summary>
    void OpenAppInstallerStorePage();
}
