using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Makes sure the child's companion (Keeper EM) runs in the child's session, so warnings and lock
/// notices have someone to show them. The service runs in session 0, so the companion is started
/// with the session user's own token on that user's desktop.
/// </summary>
public sealed class KeeperEMLauncher
{
    private readonly bool _enabled;
    private readonly string _executablePath;
    private readonly IProcessInspector _processInspector;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly ILogger<KeeperEMLauncher> _logger;

    public KeeperEMLauncher(
        IOptions<MonitoringOptions> options,
        IProcessInspector processInspector,
        MonitorDiagnostics diagnostics,
        ILogger<KeeperEMLauncher> logger)
    {
        _enabled = options.Value.EnableKeeperEMOnDemandLaunch;
        // A relative setting is taken from the service's own install folder.
        var configured = options.Value.KeeperEMExecutablePath.Trim();
        configured = Path.DirectorySeparatorChar == '\\' ? configured : configured.Replace('\\', Path.DirectorySeparatorChar);
        _executablePath = Path.GetFullPath(Path.IsPathRooted(configured) ? configured : Path.Combine(AppContext.BaseDirectory, configured));
        _processInspector = processInspector;
        _diagnostics = diagnostics;
        _logger = logger;
    }

    public async Task<KeeperEMLaunchResult> EnsureRunningAsync(
        string userSid,
        int sessionId,
        string reason,
        CancellationToken cancellationToken)
    {
        KeeperEMLaunchResult result;
        if (!_enabled)
        {
            result = KeeperEMLaunchResult.Failed(_executablePath, "on-demand launch is disabled");
        }
        else if (sessionId <= 0)
        {
            result = KeeperEMLaunchResult.Failed(_executablePath, "no interactive session");
        }
        else if (!File.Exists(_executablePath))
        {
            result = KeeperEMLaunchResult.Failed(_executablePath, "executable not found");
        }
        else if (_processInspector.TryGetProcessIdsForExecutable(_executablePath, sessionId, out var runningIds) && runningIds.Count > 0)
        {
            result = KeeperEMLaunchResult.CreateAlreadyRunning(_executablePath, runningIds.ToArray());
        }
        else if (!OperatingSystem.IsWindows())
        {
            result = KeeperEMLaunchResult.Failed(_executablePath, "session launch needs Windows");
        }
        else
        {
            result = LaunchInSession(_executablePath, sessionId);
        }

        if (!result.Succeeded)
        {
            _logger.LogWarning("Keeper EM was not started in session {SessionId} for {UserSid}: {Message}.", sessionId, userSid, result.Message);
        }

        await _diagnostics.WriteAsync("keeper_em_launch", new
        {
            userSid,
            sessionId,
            reason,
            result.Succeeded,
            result.Started,
            result.AlreadyRunning,
            result.ExecutablePath,
            result.ProcessId,
            result.Message
        }, cancellationToken);
        return result;
    }

    [SupportedOSPlatform("windows")]
    private static KeeperEMLaunchResult LaunchInSession(string executablePath, int sessionId)
    {
        if (!WTSQueryUserToken((uint)sessionId, out var token))
        {
            return KeeperEMLaunchResult.Failed(executablePath, $"no user token for session (error {Marshal.GetLastWin32Error()})");
        }

        var environment = IntPtr.Zero;
        try
        {
            // Without the user's environment block the companion would inherit the service's.
            CreateEnvironmentBlock(out environment, token, false);
            var startupInfo = new StartupInfo
            {
                cb = Marshal.SizeOf<StartupInfo>(),
                lpDesktop = @"winsta0\default"
            };
            var commandLine = $"\"{executablePath}\"";
            if (!CreateProcessAsUser(
                    token,
                    executablePath,
                    commandLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    CreateUnicodeEnvironment,
                    environment,
                    Path.GetDirectoryName(executablePath),
                    ref startupInfo,
                    out var processInformation))
            {
                return KeeperEMLaunchResult.Failed(executablePath, $"launch failed (error {Marshal.GetLastWin32Error()})");
            }

            CloseHandle(processInformation.hThread);
            CloseHandle(processInformation.hProcess);
            return KeeperEMLaunchResult.CreateStarted(executablePath, processInformation.dwProcessId);
        }
        finally
        {
            if (environment != IntPtr.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }

            CloseHandle(token);
        }
    }

    private const uint CreateUnicodeEnvironment = 0x00000400;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        IntPtr token,
        string applicationName,
        string commandLine,
        IntPtr processAttributes,
        IntPtr threadAttributes,
        bool inheritHandles,
        uint creationFlags,
        IntPtr environment,
        string? currentDirectory,
        ref StartupInfo startupInfo,
        out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }
}
