using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// Searches Windows Update, checks pending reboots and opens the Windows Update settings page.
/// </summary>
public interface IWindowsUpdateService
{
    /// <summary>윈도우 업데이트 검색.</summary>
    Task<WindowsUpdateInfo> SearchUpdatesAsync(
        bool online,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 재부팅 대기 여부와 사유 레이블.
    /// </summary>
    (bool? RebootRequired, string? ReasonKindLabel) CheckRebootPending();

    /// <summary>마지막 업데이트 검사 시각.</summary>
    string GetLastCheckTime();

    /// <summary>
    /// Opens the Windows Update page in the system Settings app.
    /// </summary>
    void OpenWindowsUpdateSettings();
}
