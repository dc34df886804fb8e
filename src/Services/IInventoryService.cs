using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// Lists installed programs and drivers, and opens the matching Windows settings screens.
/// </summary>
public interface IInventoryService
{
    /// <summary>설치된 프로그램 목록 조회.</summary>
    Task<List<InstalledProgramItem>> GetInstalledProgramsAsync();

    /// <summary>
    /// Drivers come back as their own item type, separate from installed programs.
    /// </summary>
    Task<List<InstalledDriverItem>> GetInstalledDriversAsync();

    /// <summary>설치된 앱 설정 화면 바로가기.</summary>
    void OpenInstalledAppsSettings();

    /// <summary>장치 관리자 실행.</summary>
    void OpenDeviceManager();
}
