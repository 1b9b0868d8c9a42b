/*
 * Declares one asynchronous, cancellable repair run tagged by a command id.
 */
namespace SolleTor.Keeper.MR.Services;

public interface ISystemRepairCommandRunner
{
    Task<RemoteCommandPolicyApplicationResult> RunSfcRepairAsync(Guid commandId, CancellationToken cancellationToken);
}
