using System.Runtime.InteropServices;
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Keeper.EM.Services;

/// <summary>
/// Asks a process to close by posting WM_CLOSE to each of its visible top-level windows, so the
/// app can save its work and exit on its own.
/// </summary>
public sealed class WinUiWindowCloser : IWindowCloser
{
    private const uint WmClose = 0x0010;

    private delegate bool EnumWindowsProc(nint windowHandle, nint parameter);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(nint windowHandle);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostMessage(nint windowHandle, uint message, nint wParam, nint lParam);

    public Task<int> CloseWindowsForProcessAsync(int processId, CancellationToken cancellationToken)
    {
        var windows = new List<nint>();
        EnumWindows((windowHandle, _) =>
        {
            GetWindowThreadProcessId(windowHandle, out var ownerId);
            if (ownerId == (uint)processId && IsWindowVisible(windowHandle))
            {
                windows.Add(windowHandle);
            }

            return true;
        }, nint.Zero);

        // Counts the windows the message was posted to, not the windows that actually closed.
        return Task.FromResult(windows.Count(windowHandle => PostMessage(windowHandle, WmClose, nint.Zero, nint.Zero)));
    }
}
