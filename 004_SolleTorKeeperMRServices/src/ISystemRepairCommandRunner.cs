/*
 * Runs the SFC repair asynchronously for a remote command id and returns the policy application
 * result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Keeper.MR.Services;

public interface ISystemRepairCommandRunner
{
    Task<RemoteCommandPolicyApplicationResult> RunSfcRepairAsync(
        System.Guid commandId,
        CancellationToken cancellationToken);
}
