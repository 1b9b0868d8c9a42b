/*
 * Contract for taking one LocalAccountProbeSnapshot in a single Capture call.
 */
namespace SolleTor.Keeper.MR.Services;

public interface ILocalAccountProbe
{
    LocalAccountProbeSnapshot Capture();
}
