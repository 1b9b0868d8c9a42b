using System.Runtime.InteropServices;
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Keeper.EM.Services;

/// <summary>
/// Locks the session the app runs in. The app runs in the child's own session, so the user and
/// session the command names are that session.
/// </summary>
public sealed class WinUiDeviceLocker : IDeviceLocker
{
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LockWorkStation();

    public Task<DeviceLockResult> LockAsync(
        string userSid,
        int sessionId,
        string reason,
        CancellationToken cancellationToken)
    {
        // LockWorkStation only starts the lock; it returns before the lock screen shows.
        return Task.FromResult(LockWorkStation()
            ? DeviceLockResult.Requested($"Workstation lock requested ({reason}).")
            : DeviceLockResult.Failed($"LockWorkStation failed with Win32 error {Marshal.GetLastWin32Error()}."));
    }
}
