namespace ITMultiTool.Services;

/// <summary>
/// 윈도우 시작 시 자동 실행 등록.
/// </summary>
public interface IStartupRegistrationService
{
    /// <summary>자동 실행 등록 여부.</summary>
    bool IsRegistered();

    /// <summary>true=등록 / false=삭제.</summary>
    void SetStartup(bool enable);

    /// <summary>등록된 실행 경로를 현재 exe 경로와 맞춤.</summary>
    void SyncWithCurrentPath();
}
