using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// Speedtest CLI 실행 + JSON 파싱.
/// </summary>
public interface ISpeedtestService
{
    /// <summary>Speedtest CLI 설치 여부.</summary>
    bool IsCliInstalled();

    /// <summary>
    /// Speedtest CLI 실행 → 결과 파싱. progress에는 진행 문구 전달.
    /// cancellationToken으로 실행 중단.
    /// </summary>
    Task<SpeedtestRecord?> RunSpeedtestAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>CLI 다운로드 페이지 열기.</summary>
    void OpenDownloadPage();

    /// <summary>Speedtest JSON 결과 파싱.</summary>
    SpeedtestRecord? ParseSpeedtestJson(string json);
}
