using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SolleTor.Keeper.EM.Services;

/// <summary>
/// Takes the child out of a fullscreen app to the desktop, so a last-chance warning lands where
/// they can see it. The app is minimized, not closed, and the desktop is brought to the front.
/// </summary>
public static class FullscreenForegroundSwitcher
{
    private const int SwMinimize = 6;
    private const string DesktopWindowClass = "Progman";

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AttachThreadInput(uint attachThreadId, uint attachToThreadId, [MarshalAs(UnmanagedType.Bool)] bool attach);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(nint windowHandle, int command);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? className, string? windowName);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint windowHandle);

    /// <param name="Outcome">"switched", "foreground_unchanged" or "no_foreground_window".</param>
    /// <param name="ForegroundMechanism">"attach_thread_input" when this thread shared the app's
    /// input queue for the switch, else "set_foreground_window".</param>
    public sealed record Result(
        string Outcome,
        string? ProcessName = null,
        int? ProcessId = null,
        bool? ProcessStillRunning = null,
        bool? ForegroundLeftGame = null,
        string? ForegroundAfter = null,
        string? ForegroundTarget = null,
        bool? ForegroundAttachOk = null,
        bool? ForegroundSetReturned = null,
        int? ForegroundSetError = null,
        string? ForegroundMechanism = null);

    public static Result SwitchToDesktop()
    {
        var game = GetForegroundWindow();
        if (game == nint.Zero)
        {
            return new Result("no_foreground_window");
        }

        var gameThread = GetWindowThreadProcessId(game, out var gameProcessId);
        var ownThread = GetCurrentThreadId();
        // Windows lets a thread set the foreground only while it shares the input of the thread
        // that holds it.
        var attached = gameThread != ownThread && AttachThreadInput(ownThread, gameThread, true);
        bool setReturned;
        int setError;
        try
        {
            // A minimized fullscreen app gives up the display.
            ShowWindow(game, SwMinimize);
            setReturned = SetForegroundWindow(FindWindow(DesktopWindowClass, null));
            setError = setReturned ? 0 : Marshal.GetLastWin32Error();
        }
        finally
        {
            if (attached)
            {
                AttachThreadInput(ownThread, gameThread, false);
            }
        }

        var after = GetForegroundWindow();
        GetWindowThreadProcessId(after, out var afterProcessId);
        var leftGame = after != game;
        return new Result(
            leftGame ? "switched" : "foreground_unchanged",
            ProcessNameOf(gameProcessId),
            (int)gameProcessId,
            IsRunning(gameProcessId),
            leftGame,
            after == nint.Zero ? null : ProcessNameOf(afterProcessId),
            DesktopWindowClass,
            attached,
            setReturned,
            setError,
            attached ? "attach_thread_input" : "set_foreground_window");
    }

    private static string? ProcessNameOf(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static bool IsRunning(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // HasExited needs access to the process; an elevated game that denies it still runs.
            return ex is System.ComponentModel.Win32Exception;
        }
    }
}
