using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Signs users out through the Remote Desktop Services (WTS) session API, which also covers the
/// console and fast-user-switching sessions. Off Windows nothing is signed out.
/// </summary>
public sealed class WindowsSessionManager : IWindowsSessionManager
{
    private const uint ExitWindowsLogoff = 0x0;
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    public bool SignOutCurrentUser()
        => OperatingSystem.IsWindows() && ExitWindowsEx(ExitWindowsLogoff, 0);

    public int SignOutUserSessions(string userSid)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(userSid))
        {
            return 0;
        }

        if (!WTSEnumerateSessions(nint.Zero, 0, 1, out var sessions, out var count))
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        var signedOut = 0;
        try
        {
            var size = Marshal.SizeOf<WtsSessionInfo>();
            for (var index = 0; index < count; index++)
            {
                var session = Marshal.PtrToStructure<WtsSessionInfo>(sessions + index * size);
                if (string.Equals(SessionUserSid(session.SessionId), userSid.Trim(), StringComparison.OrdinalIgnoreCase)
                    && WTSLogoffSession(nint.Zero, session.SessionId, false))
                {
                    signedOut++;
                }
            }
        }
        finally
        {
            WTSFreeMemory(sessions);
        }

        return signedOut;
    }

    /// <summary>The SID of the user signed in to a session, or "" for a session with no user.</summary>
    private static string SessionUserSid(int sessionId)
    {
        var user = QuerySessionString(sessionId, WtsUserName);
        if (string.IsNullOrEmpty(user))
        {
            return string.Empty;
        }

        var domain = QuerySessionString(sessionId, WtsDomainName);
        try
        {
            var account = new NTAccount(string.IsNullOrEmpty(domain) ? user : $"{domain}\\{user}");
            return account.Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (IdentityNotMappedException)
        {
            return string.Empty;
        }
    }

    private static string QuerySessionString(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformation(nint.Zero, sessionId, infoClass, out var buffer, out _))
        {
            return string.Empty;
        }

        try
        {
            return Marshal.PtrToStringUni(buffer) ?? string.Empty;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WtsSessionInfo
    {
        public int SessionId;
        public string WinStationName;
        public int State;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ExitWindowsEx(uint flags, uint reason);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSEnumerateSessions(nint server, int reserved, int version, out nint sessionInfo, out int count);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(nint server, int sessionId, int infoClass, out nint buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSLogoffSession(nint server, int sessionId, bool wait);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);
}
