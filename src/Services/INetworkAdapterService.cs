using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// 네트워크 어댑터 정보 조회.
/// </summary>
public interface INetworkAdapterService
{
    /// <summary>
    /// Returns every adapter; callers pass this list to the VPN and primary IP methods.
    /// </summary>
    List<AdapterInfo> GetAllAdapters();

    /// <summary>어댑터 목록으로 VPN 연결 유무를 판정.</summary>
    VpnStatus GetVpnStatus(IEnumerable<AdapterInfo> adapters);

    /// <summary>대표 로컬 IP.</summary>
    string GetPrimaryLocalIp(IEnumerable<AdapterInfo> adapters);
}
