/*
 * Declares one asynchronous, cancellable termination call keyed by process id that returns a
 * boolean.
 */
namespace SolleTor.Keeper.MR.Services;

public interface IProcessEnforcer
{
    Task<bool> TerminateAsync(int processId, string appName, string userSid, string reason, CancellationToken cancellationToken);
}
