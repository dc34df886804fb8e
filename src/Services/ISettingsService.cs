using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// 앱 설정 읽기/쓰기.
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Holds the settings in memory; changes persist only after Save is called.
    /// </summary>
    AppSettings Current { get; }

    /// <summary>설정 불러오기.</summary>
    void Load();

    /// <summary>현재 설정 저장.</summary>
    void Save();

    /// <summary>
    /// 통신테스트 기록 추가.
    /// </summary>
    void AppendSpeedtestRecord(SpeedtestRecord record);

    /// <summary>
    /// 통신테스트 기록 초기화.
    /// </summary>
    void ClearSpeedtestHistory();
}
