using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace SolleTor.Keeper.Windows;

/// <summary>Outcome of asking Windows to start this program elevated; Message explains a failure.</summary>
public sealed record ElevationAttemptResult(ElevationAttemptOutcome Outcome, string Message);

/// <summary>
/// The account this program runs as, and restarts of this program through the UAC prompt
/// ("runas").
/// </summary>
public static class WindowsElevationHelper
{
    /// <summary>The Win32 error a UAC prompt gives when the user says no.</summary>
    private const int ErrorCancelled = 1223;

    /// <summary>
    /// The current account's SID and its user name without the machine or domain part. Off Windows
    /// the SID is empty.
    /// </summary>
    public static (string Sid, string WindowsUserName) GetCurrentUser()
    {
        if (!OperatingSystem.IsWindows())
        {
            return (string.Empty, Environment.UserName);
        }

        using var identity = WindowsIdentity.GetCurrent();
        var name = identity.Name;
        return (identity.User?.Value ?? string.Empty, name[(name.LastIndexOf('\\') + 1)..]);
    }

    /// <summary>Starts a second, elevated copy of this program with <paramref name="arguments"/>.</summary>
    public static ElevationAttemptResult TryRelaunchElevated(string arguments)
    {
        var result = TryStartElevated(arguments, out var process);
        process?.Dispose();
        return result;
    }

    /// <summary>
    /// Starts an elevated copy of this program and waits up to <paramref name="timeoutMilliseconds"/>
    /// for its exit code (-1 when it was not started or did not finish in time).
    /// </summary>
    public static (ElevationAttemptResult Result, int ExitCode) TryRunElevatedAndWait(string arguments, int timeoutMilliseconds)
    {
        var result = TryStartElevated(arguments, out var process);
        using (process)
        {
            if (process is null)
            {
                return (result, -1);
            }

            return process.WaitForExit(timeoutMilliseconds)
                ? (result, process.ExitCode)
                : (new ElevationAttemptResult(ElevationAttemptOutcome.BlockedOrFailed, "The elevated step did not finish in time."), -1);
        }
    }

    private static ElevationAttemptResult TryStartElevated(string arguments, out Process? process)
    {
        process = null;
        var executablePath = Environment.ProcessPath;
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(executablePath))
        {
            return new ElevationAttemptResult(ElevationAttemptOutcome.BlockedOrFailed, "Administrator permission can be asked for only on Windows.");
        }

        try
        {
            process = Process.Start(new ProcessStartInfo(executablePath, arguments) { UseShellExecute = true, Verb = "runas" });
            return process is null
                ? new ElevationAttemptResult(ElevationAttemptOutcome.BlockedOrFailed, "Windows did not start the elevated copy.")
                : new ElevationAttemptResult(ElevationAttemptOutcome.Launched, string.Empty);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return new ElevationAttemptResult(ElevationAttemptOutcome.CancelledByUser, "Administrator permission was not given.");
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return new ElevationAttemptResult(ElevationAttemptOutcome.BlockedOrFailed, exception.Message);
        }
    }
}
