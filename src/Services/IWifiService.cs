using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// Wi-Fi 연결 상태 조회.
/// </summary>
public interface IWifiService
{
    /// <summary>현재 Wi-Fi 연결 상태.</summary>
    WifiStatus GetWifiStatus();
}
