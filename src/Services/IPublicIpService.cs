using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// 공인 IP 조회. CancellationToken으로 조회 취소 가능.
/// </summary>
public interface IPublicIpService
{
    /// <summary>현재 공인 IP 조회 결과.</summary>
    PublicIpResult? Current { get; }

    /// <summary>
    /// Fetches the current public IP; the Current property holds the last result.
    /// </summary>
    Task<PublicIpResult> FetchPublicIpAsync(CancellationToken cancellationToken = default);
}
