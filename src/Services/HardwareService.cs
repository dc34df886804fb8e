using ITMultiTool.Models;

namespace ITMultiTool.Services;

public class HardwareService : IHardwareService
{
    public Task<HardwareSpecs> GetHardwareSpecsAsync() => throw new NotImplementedException();
    public OsVersionInfo GetOsVersionInfo() => throw new NotImplementedException();
    public string CleanSerial(string raw) => throw new NotImplementedException();
}
