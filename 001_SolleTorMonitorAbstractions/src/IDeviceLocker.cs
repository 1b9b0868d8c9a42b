/*
 * Locks the session given by user SID and session id, passing a reason and returning a
 * DeviceLockResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Monitor.Abstractions;

public interface IDeviceLocker
{
    Task<DeviceLockResult> LockAsync(
        string userSid,
        int sessionId,
        string reason,
        CancellationToken cancellationToken);
}
