using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Ends a child's process (TerminateProcess through Process.Kill) and waits briefly for it to go.
/// A process id that now belongs to another user (the id was reused) is left alone.
/// </summary>
public sealed class ProcessEnforcer : IProcessEnforcer
{
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(5);

    private readonly IProcessInspector _processInspector;
    private readonly ILogger<ProcessEnforcer> _logger;

    public ProcessEnforcer(IProcessInspector processInspector, ILogger<ProcessEnforcer> logger)
    {
        _processInspector = processInspector;
        _logger = logger;
    }

    public async Task<bool> TerminateAsync(
        int processId,
        string appName,
        string userSid,
        string reason,
        CancellationToken cancellationToken)
    {
        if (_processInspector.TryGetOwnerSid(processId, out var ownerSid)
            && !string.Equals(ownerSid, userSid, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Not terminating process {ProcessId} ({AppName}): it belongs to {OwnerSid}, not {UserSid}.", processId, appName, ownerSid, userSid);
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            process.Kill();
            using var exitWait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            exitWait.CancelAfter(ExitWait);
            await process.WaitForExitAsync(exitWait.Token);
            _logger.LogInformation("Terminated {AppName} (process {ProcessId}) of {UserSid}: {Reason}.", appName, processId, userSid, reason);
            return true;
        }
        catch (ArgumentException)
        {
            // The process had already exited.
            return false;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException
            || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _logger.LogWarning(exception, "Could not terminate {AppName} (process {ProcessId}) of {UserSid} ({Reason}).", appName, processId, userSid, reason);
            return false;
        }
    }
}
