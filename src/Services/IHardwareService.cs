using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// CPU, RAM, 디스크, 메인보드, GPU, 바이오스 정보 조회.
/// </summary>
public interface IHardwareService
{
    /// <summary>
    /// Collects CPU, RAM, disk, board, GPU and BIOS details asynchronously, since the queries can
    /// be slow.
    /// </summary>
    Task<HardwareSpecs> GetHardwareSpecsAsync();

    /// <summary>OS 버전 정보.</summary>
    OsVersionInfo GetOsVersionInfo();

    /// <summary>None/Default/OEM placeholder 등 무의미한 시리얼 값 필터링.</summary>
    string CleanSerial(string raw);
}
