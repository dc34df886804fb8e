using ITMultiTool.Helpers;

namespace ITMultiTool.Services;

/// <summary>
/// 빠른 조치 버튼에서 공통으로 쓰는 DNS 캐시 비우기, IP 갱신, 어댑터 재시작 등의 동작.
/// </summary>
public interface IQuickActionService
{
    /// <summary>DNS 캐시 비우기.</summary>
    Task<CommandResult> FlushDnsAsync();

    /// <summary>IP 해제 후 갱신.</summary>
    Task<CommandResult> ReleaseRenewIpAsync(string adapterName = "");

    /// <summary>어댑터 재시작.</summary>
    Task<CommandResult> RestartAdapterAsync(string adapterName);
}
