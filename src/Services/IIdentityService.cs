/*
 * Contract with one synchronous method that returns an IdentitySummary model.
 */
using ITMultiTool.Models;

namespace ITMultiTool.Services;

public interface IIdentityService
{
    IdentitySummary GetIdentitySummary();
}
