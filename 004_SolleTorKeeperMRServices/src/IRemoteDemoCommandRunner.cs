/*
 * Pairs type checks with async runners for two kinds of remote policy command: demo commands and
 * set-usage commands. Each check on a command type has a matching runner that returns the policy
 * application result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Keeper.MR.Services;

public interface IRemoteDemoCommandRunner
{
    bool IsDemoCommand(string commandType);

    Task<RemoteCommandPolicyApplicationResult> RunAsync(
        RemotePolicyCommand command,
        CancellationToken cancellationToken);

    bool IsSetUsageCommand(string commandType);

    Task<RemoteCommandPolicyApplicationResult> RunSetUsageAsync(
        RemotePolicyCommand command,
        CancellationToken cancellationToken);
}
