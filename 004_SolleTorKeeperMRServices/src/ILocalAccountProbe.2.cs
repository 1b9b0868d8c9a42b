/*
 * Declares one call that returns a snapshot of local-account state.
 */
namespace SolleTor.Keeper.MR.Services;

public interface ILocalAccountProbe
{
    LocalAccountProbeSnapshot Capture();
}
