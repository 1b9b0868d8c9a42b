using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The watcher the worker uses: Monitoring:ProcessLifecycleWatcherBackend "etw" or "wmi" takes that
/// one alone, "auto" (and any other value) tries ETW first and then WMI. Events of the watcher that
/// started are passed on; when none starts, Start returns false and sweeps carry on alone.
/// </summary>
public sealed class FallbackProcessLifecycleWatcher : IProcessLifecycleWatcher
{
    private readonly IProcessLifecycleWatcher[] _candidates;
    private readonly ILogger<FallbackProcessLifecycleWatcher> _logger;
    private IProcessLifecycleWatcher? _active;

    public FallbackProcessLifecycleWatcher(
        EtwProcessLifecycleWatcher etwWatcher,
        WmiProcessLifecycleWatcher wmiWatcher,
        IOptions<MonitoringOptions> options,
        ILogger<FallbackProcessLifecycleWatcher> logger)
    {
        _candidates = options.Value.ProcessLifecycleWatcherBackend?.Trim().ToLowerInvariant() switch
        {
            "etw" => [etwWatcher],
            "wmi" => [wmiWatcher],
            _ => [etwWatcher, wmiWatcher]
        };
        _logger = logger;
    }

    public event Func<int, string, Task>? ProcessStarted;

    public event Func<int, Task>? ProcessStopped;

    public bool Start()
    {
        foreach (var candidate in _candidates)
        {
            candidate.ProcessStarted += OnProcessStarted;
            candidate.ProcessStopped += OnProcessStopped;
            try
            {
                if (candidate.Start())
                {
                    _active = candidate;
                    return true;
                }
            }
            catch (Exception exception)
            {
                // A backend this system lacks fails in its own way (e.g. no WMI or ETW at all).
                _logger.LogWarning(exception, "{Watcher} could not start.", candidate.GetType().Name);
            }

            candidate.ProcessStarted -= OnProcessStarted;
            candidate.ProcessStopped -= OnProcessStopped;
        }

        _logger.LogWarning("No process lifecycle watcher started; periodic sweeps remain active.");
        return false;
    }

    public void Stop()
    {
        if (_active is null)
        {
            return;
        }

        _active.ProcessStarted -= OnProcessStarted;
        _active.ProcessStopped -= OnProcessStopped;
        _active.Stop();
        _active = null;
    }

    private Task OnProcessStarted(int processId, string processName) =>
        ProcessStarted?.Invoke(processId, processName) ?? Task.CompletedTask;

    private Task OnProcessStopped(int processId) =>
        ProcessStopped?.Invoke(processId) ?? Task.CompletedTask;
}
