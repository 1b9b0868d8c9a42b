using System.ComponentModel;
using System.Diagnostics;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// What happened when the guard tried to stop one process. Error and Exception are set only when
/// the kill failed.
/// </summary>
public sealed record ChildProcessTermination(
    ChildProcessTerminationOutcome Outcome,
    string? Error = null,
    Exception? Exception = null)
{
    /// <summary>The outcome as written to the transaction log, e.g. "exit_timeout".</summary>
    public string OutcomeName => Outcome switch
    {
        ChildProcessTerminationOutcome.Terminated => "terminated",
        ChildProcessTerminationOutcome.ExitTimeout => "exit_timeout",
        ChildProcessTerminationOutcome.TerminateFailed => "terminate_failed",
        _ => "already_exited"
    };

    /// <summary>True when a kill reached the process, whether or not it exited in time.</summary>
    public bool KillIssued => Outcome is ChildProcessTerminationOutcome.Terminated or ChildProcessTerminationOutcome.ExitTimeout;
}

/// <summary>
/// Kills a process and its children by id and waits a bounded time for it to exit.
/// </summary>
public sealed class ChildProcessTerminator
{
    public static readonly TimeSpan DefaultExitTimeout = TimeSpan.FromSeconds(5);

    private readonly Func<int, IGuardTargetProcess?> _openProcess;
    private readonly TimeSpan _exitTimeout;

    public ChildProcessTerminator()
        : this(OpenProcess, DefaultExitTimeout)
    {
    }

    /// <summary>Opens processes through <paramref name="openProcess"/> (null: no such process).</summary>
    internal ChildProcessTerminator(Func<int, IGuardTargetProcess?> openProcess, TimeSpan exitTimeout)
    {
        _openProcess = openProcess;
        _exitTimeout = exitTimeout;
    }

    public async Task<ChildProcessTermination> TerminateAsync(int processId)
    {
        using var process = _openProcess(processId);
        if (process is null || process.HasExited)
        {
            return new ChildProcessTermination(ChildProcessTerminationOutcome.AlreadyExited);
        }

        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            // A process that ended between the check and the kill is not a failure.
            return process.HasExited
                ? new ChildProcessTermination(ChildProcessTerminationOutcome.AlreadyExited)
                : new ChildProcessTermination(ChildProcessTerminationOutcome.TerminateFailed, exception.Message, exception);
        }

        var exited = process.WaitForExitAsync();
        return await Task.WhenAny(exited, Task.Delay(_exitTimeout)) == exited
            ? new ChildProcessTermination(ChildProcessTerminationOutcome.Terminated)
            : new ChildProcessTermination(ChildProcessTerminationOutcome.ExitTimeout);
    }

    private static IGuardTargetProcess? OpenProcess(int processId)
    {
        try
        {
            return new GuardTargetProcess(Process.GetProcessById(processId));
        }
        catch (ArgumentException)
        {
            // No process with this id is running.
            return null;
        }
    }

    private sealed class GuardTargetProcess(Process process) : IGuardTargetProcess
    {
        public bool HasExited => process.HasExited;

        public void Kill(bool entireProcessTree) => process.Kill(entireProcessTree);

        public Task WaitForExitAsync() => process.WaitForExitAsync();

        public void Dispose() => process.Dispose();
    }
}
