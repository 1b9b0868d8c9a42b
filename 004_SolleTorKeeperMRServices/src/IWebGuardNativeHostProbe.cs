/*
 * Reports whether the native host for a given browser id is healthy.
 */
namespace SolleTor.Keeper.MR.Services;

public interface IWebGuardNativeHostProbe
{
    bool IsHealthy(string browserId);
}
