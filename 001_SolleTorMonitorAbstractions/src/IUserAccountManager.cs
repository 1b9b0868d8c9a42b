/*
 * Enables or disables the account with the given SID, and accepts cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Monitor.Abstractions;

public interface IUserAccountManager
{
    Task SetAccountEnabledAsync(
        string userSid,
        bool isEnabled,
        CancellationToken cancellationToken);
}
