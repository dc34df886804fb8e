namespace ITMultiTool.Services;

/// <summary>
/// 네트워크 변화 감시 서비스.
/// </summary>
public interface INetworkMonitorService : IDisposable
{
    /// <summary>네트워크 변화 감지 시 발생.</summary>
    event EventHandler? NetworkChanged;

    /// <summary>감시 시작.</summary>
    void Start();
}
