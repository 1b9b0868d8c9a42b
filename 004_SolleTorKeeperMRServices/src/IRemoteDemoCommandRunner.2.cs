/*
 * Each predicate classifies a command type string, and each run method takes the whole command and
 * returns a policy-application result.
 */
namespace SolleTor.Keeper.MR.Services;

public interface IRemoteDemoCommandRunner
{
    bool IsDemoCommand(string commandType);
    Task<RemoteCommandPolicyApplicationResult> RunAsync(RemotePolicyCommand command, CancellationToken cancellationToken);

    bool IsSetUsageCommand(string commandType);
    Task<RemoteCommandPolicyApplicationResult> RunSetUsageAsync(RemotePolicyCommand command, CancellationToken cancellationToken);
}
