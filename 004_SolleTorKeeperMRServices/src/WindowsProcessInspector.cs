using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using SolleTor.Keeper.MR.Models;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Reads process and session facts from Windows: a process's owner from its token, its image path
/// (QueryFullProcessImageName), and the Terminal Services session table (WTS) for a user's session
/// and its lock state. On another system the owner, path and session facts read as absent.
/// </summary>
public sealed class WindowsProcessInspector : IProcessInspector
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int WtsActive = 0;
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;
    private const int WtsConnectState = 8;
    private const int WtsSessionInfoEx = 25;
    private const int WtsSessionStateLock = 0;
    private const int WtsSessionStateUnlock = 1;

    private readonly IProcessPackageIdentityResolver _packageIdentityResolver;
    private readonly SessionLockStateTracker _sessionLockStateTracker;

    public WindowsProcessInspector(
        IProcessPackageIdentityResolver packageIdentityResolver,
        SessionLockStateTracker sessionLockStateTracker)
    {
        _packageIdentityResolver = packageIdentityResolver;
        _sessionLockStateTracker = sessionLockStateTracker;
    }

    public IReadOnlyList<ProcessSnapshot> CollectProcesses()
    {
        var snapshots = new List<ProcessSnapshot>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (TryGetProcessSnapshot(process.Id, out var snapshot))
                {
                    snapshots.Add(snapshot);
                }
            }
        }

        return snapshots;
    }

    public IReadOnlyList<ProcessSnapshot> CollectMatchingProcesses(IEnumerable<string> monitoredApps)
    {
        var names = monitoredApps.Select(AppPolicy.NormalizeAppName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return CollectProcesses().Where(process => names.Contains(process.AppName)).ToList();
    }

    /// <summary>
    /// A process whose owner cannot be read (gone, or protected) gives no snapshot.
    /// </summary>
    public bool TryGetProcessSnapshot(int processId, out ProcessSnapshot snapshot)
    {
        snapshot = new ProcessSnapshot();
        if (!TryGetOwnerSid(processId, out var ownerSid) || string.IsNullOrEmpty(ownerSid)
            || !TryGetExecutablePath(processId, out var executablePath) || string.IsNullOrEmpty(executablePath))
        {
            return false;
        }

        ProcessPackageIdentity? package;
        try
        {
            package = _packageIdentityResolver.Resolve(processId);
        }
        catch (InvalidOperationException)
        {
            package = null;
        }

        snapshot = new ProcessSnapshot
        {
            ProcessId = processId,
            AppName = AppPolicy.NormalizeAppName(Path.GetFileName(executablePath)),
            UserSid = ownerSid,
            ExecutablePath = executablePath,
            PackageName = package?.PackageName,
            DesktopId = package?.DesktopId,
            CreationUtc = TryGetCreationUtc(processId, out var creationUtc) ? creationUtc : null
        };
        return true;
    }

    public bool TryGetOwnerSid(int processId, out string? sid)
    {
        sid = null;
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            if (!OpenProcessToken(process, TokenQuery, out var token))
            {
                return false;
            }

            try
            {
                using var identity = new WindowsIdentity(token);
                sid = identity.User?.Value;
                return sid is not null;
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    public bool TryGetExecutablePath(int processId, out string? executablePath)
    {
        executablePath = null;
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var buffer = new StringBuilder(1024);
            var length = buffer.Capacity;
            if (!QueryFullProcessImageName(process, 0, buffer, ref length))
            {
                return false;
            }

            executablePath = buffer.ToString(0, length);
            return true;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    public bool TryGetCreationUtc(int processId, out DateTimeOffset creationUtc)
    {
        creationUtc = default;
        try
        {
            using var process = Process.GetProcessById(processId);
            creationUtc = new DateTimeOffset(process.StartTime.ToUniversalTime());
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// The user's active session wins over a disconnected one; session 0 (services) never counts.
    /// </summary>
    public bool TryGetSessionId(string userSid, out int sessionId)
    {
        sessionId = 0;
        if (!OperatingSystem.IsWindows() || !WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var sessions, out var count))
        {
            return false;
        }

        try
        {
            for (var index = 0; index < count; index++)
            {
                var session = Marshal.PtrToStructure<WtsSessionInfo>(sessions + index * Marshal.SizeOf<WtsSessionInfo>());
                if (session.SessionId == 0 || !string.Equals(SessionUserSid(session.SessionId), userSid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (sessionId == 0 || session.State == WtsActive)
                {
                    sessionId = session.SessionId;
                }
            }

            return sessionId != 0;
        }
        finally
        {
            WTSFreeMemory(sessions);
        }
    }

    /// <summary>
    /// The lock and unlock notices the service received come first; otherwise the session's flags
    /// (WTSSessionInfoEx) tell, and "unknown" there is a false return.
    /// </summary>
    public bool TryCheckSessionLocked(int sessionId, out bool isLocked)
    {
        if (_sessionLockStateTracker.TryGetLocked(sessionId, out isLocked))
        {
            return true;
        }

        // WTSINFOEXW: Level, then (8-aligned) SessionId, SessionState, SessionFlags.
        if (!OperatingSystem.IsWindows() || !WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsSessionInfoEx, out var buffer, out _))
        {
            return false;
        }

        try
        {
            var flags = Marshal.ReadInt32(buffer) == 1 ? Marshal.ReadInt32(buffer, 16) : -1;
            isLocked = flags == WtsSessionStateLock;
            return flags is WtsSessionStateLock or WtsSessionStateUnlock;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    public bool TryCheckSessionInUse(int sessionId, out bool inUse)
    {
        inUse = false;
        if (!OperatingSystem.IsWindows() || !WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsConnectState, out var buffer, out _))
        {
            return false;
        }

        try
        {
            inUse = Marshal.ReadInt32(buffer) == WtsActive;
            return true;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    public bool TryGetProcessIdsForExecutable(string executablePath, int sessionId, out IReadOnlyList<int> processIds)
    {
        var matches = new List<int>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (ProcessIdToSessionId(process.Id, out var processSessionId)
                    && processSessionId == sessionId
                    && TryGetExecutablePath(process.Id, out var path)
                    && string.Equals(path, executablePath, StringComparison.OrdinalIgnoreCase))
                {
                    matches.Add(process.Id);
                }
            }
        }

        processIds = matches;
        return true;
    }

    public ProcessLiveness GetProcessLiveness(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.HasExited ? ProcessLiveness.Exited : ProcessLiveness.Running;
        }
        catch (ArgumentException)
        {
            // No process has this id any more.
            return ProcessLiveness.Exited;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return ProcessLiveness.Unknown;
        }
    }

    private static string? SessionUserSid(int sessionId)
    {
        var user = QuerySessionString(sessionId, WtsUserName);
        if (string.IsNullOrEmpty(user))
        {
            return null;
        }

        try
        {
            return new NTAccount(QuerySessionString(sessionId, WtsDomainName) ?? string.Empty, user)
                .Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }

    private static string? QuerySessionString(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder buffer, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(int processId, out int sessionId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>WTS_SESSION_INFOW.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }
}
