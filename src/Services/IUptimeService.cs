using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// 부팅 시각과 가동 시간 조회.
/// </summary>
public interface IUptimeService
{
    /// <summary>가동 시간 정보 조회.</summary>
    UptimeInfo GetUptimeInfo();

    /// <summary>가동 시간 정보를 현재 시각 기준으로 갱신.</summary>
    void Tick(UptimeInfo info);
}
