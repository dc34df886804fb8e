using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// 게이트웨이와 DNS 주소를 받아 네트워크 연결 상태를 단계별로 검증.
/// </summary>
public interface INetworkTestService
{
    /// <summary>
    /// 테스트 실행. progress에는 진행 중인 단계명을 보고.
    /// cancellationToken으로 중도 취소 가능.
    /// </summary>
    Task<NetworkTestOverallResult> RunTestsAsync(
        string gatewayIp, string dnsIp,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);
}
