using ITMultiTool.Models;

namespace ITMultiTool.Services;

public class IdentityService : IIdentityService
{
    public IdentityService(INetworkAdapterService adapterService) { }
    public IdentitySummary GetIdentitySummary() => throw new NotImplementedException();
}
