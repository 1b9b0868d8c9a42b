using System.Runtime.InteropServices;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Reads the foreground window's process (GetForegroundWindow) and the time since the last input
/// (GetLastInputInfo) of the desktop this process runs on.
/// </summary>
public sealed class WindowsUserActivityProbe : IUserActivityProbe
{
    public bool TryGetForegroundProcessId(out int processId)
    {
        processId = 0;
        var window = GetForegroundWindow();
        if (window == IntPtr.Zero)
        {
            return false;
        }

        GetWindowThreadProcessId(window, out var ownerProcessId);
        processId = (int)ownerProcessId;
        return processId != 0;
    }

    public bool TryGetIdleDuration(out TimeSpan idleDuration)
    {
        idleDuration = TimeSpan.Zero;
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info))
        {
            return false;
        }

        // Both are 32-bit millisecond tick counts, so the difference survives the wrap at 49.7 days.
        idleDuration = TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
        return true;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }
}
