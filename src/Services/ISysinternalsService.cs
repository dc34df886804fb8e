using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// Sysinternals 도구 추출 및 실행.
/// </summary>
public interface ISysinternalsService
{
    /// <summary>
    /// 도구 실행 파일을 준비하고 전체 경로 반환.
    /// </summary>
    string EnsureToolExtracted(string toolFileName);

    /// <summary>도구를 창으로 실행.</summary>
    void LaunchGuiTool(string toolFileName, string arguments = null, bool asAdmin = true);

    /// <summary>
    /// CLI 도구를 인자와 함께 실행하고 결과 반환.
    /// </summary>
    Task<SysinternalsCliResult> RunCliToolAsync(string toolFileName, string arguments, CancellationToken ct = default);

    /// <summary>
    /// 대상 경로를 잠근 핸들 목록 조회.
    /// </summary>
    Task<IReadOnlyList<LockedHandleInfo>> FindLockedHandlesAsync(string targetPath, CancellationToken ct = default);

    /// <summary>프로세스 종료.</summary>
    Task<bool> KillProcessAsync(int processId);

    /// <summary>파일 서명 검사.</summary>
    Task<SigcheckResult> ScanBinaryAsync(string filePath, CancellationToken ct = default);

    /// <summary>Sysmon 서비스 실행 상태.</summary>
    bool IsSysmonRunning();

    /// <summary>Sysmon 이벤트 로그 열기.</summary>
    void OpenSysmonEventLog();

    /// <summary>
    /// SYSTEM 권한 명령 셸 실행.
    /// </summary>
    void LaunchPsexecSystemShell();
}
