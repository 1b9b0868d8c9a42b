/*
 * Terminates a process by id asynchronously and returns a bool result; the app name, user SID and
 * reason are passed as context.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Keeper.MR.Services;

public interface IProcessEnforcer
{
    Task<bool> TerminateAsync(
        int processId,
        string appName,
        string userSid,
        string reason,
        CancellationToken cancellationToken);
}
