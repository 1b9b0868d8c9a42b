using System.Runtime.InteropServices;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Extensions.Logging;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Follows process starts and stops through a real-time ETW session on the kernel process
/// provider (TraceEvent), which needs administrator rights; when Start returns false, callers
/// rely on periodic sweeps or another watcher.
/// </summary>
public sealed class EtwProcessLifecycleWatcher : IProcessLifecycleWatcher
{
    /// <summary>
    /// A session of this name left behind by an earlier run is replaced when a new one opens.
    /// </summary>
    private const string SessionName = "SolleTor-Keeper-ProcessLifecycle";

    private readonly ILogger<EtwProcessLifecycleWatcher> _logger;
    private TraceEventSession? _session;

    public EtwProcessLifecycleWatcher(ILogger<EtwProcessLifecycleWatcher> logger)
    {
        _logger = logger;
    }

    public event Func<int, string, Task>? ProcessStarted;

    public event Func<int, Task>? ProcessStopped;

    public bool Start()
    {
        try
        {
            var session = new TraceEventSession(SessionName) { StopOnDispose = true };
            _session = session;
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.Process);
            session.Source.Kernel.ProcessStart += data => Dispatch("start", () => ProcessStarted?.Invoke(data.ProcessID, data.ImageFileName));
            session.Source.Kernel.ProcessStop += data => Dispatch("stop", () => ProcessStopped?.Invoke(data.ProcessID));
            // Process() blocks, delivering events, until the session is disposed.
            new Thread(() => session.Source.Process()) { IsBackground = true, Name = SessionName }.Start();
            _logger.LogInformation("ETW process lifecycle watcher started (kernel process provider).");
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or COMException or NotSupportedException)
        {
            _logger.LogWarning(ex, "Unable to start the ETW process lifecycle watcher.");
            Stop();
            return false;
        }
    }

    public void Stop()
    {
        _session?.Dispose();
        _session = null;
    }

    /// <summary>
    /// The handler's task is not awaited, so a slow handler never holds up the event stream.
    /// </summary>
    private void Dispatch(string phase, Func<Task?> callback)
    {
        try
        {
            callback();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to dispatch ETW process {Phase} event.", phase);
        }
    }
}
