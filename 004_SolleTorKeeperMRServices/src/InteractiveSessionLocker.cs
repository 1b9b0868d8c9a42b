using System.Runtime.InteropServices;
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Locks a child's interactive session from the service. Session 0 cannot lock another session's
/// desktop itself, so the session is disconnected (WTSDisconnectSession): its screen goes to the
/// sign-in screen while the user's programs keep running, as after a lock.
/// </summary>
public sealed class InteractiveSessionLocker : IDeviceLocker
{
    private static readonly IntPtr CurrentServer = IntPtr.Zero;

    public Task<DeviceLockResult> LockAsync(
        string userSid,
        int sessionId,
        string reason,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(WTSDisconnectSession(CurrentServer, sessionId, false)
            ? DeviceLockResult.Requested($"Session {sessionId} of {userSid} sent to the sign-in screen ({reason}).")
            : DeviceLockResult.Failed($"WTSDisconnectSession failed for session {sessionId} with Win32 error {Marshal.GetLastWin32Error()}."));
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSDisconnectSession(IntPtr server, int sessionId, [MarshalAs(UnmanagedType.Bool)] bool wait);
}
