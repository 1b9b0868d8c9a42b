/*
 * Runs a hosted background loop that drives a monitor runtime through typed ticks (activity probe,
 * live quota check, usage flush, sweep), each on its own configured cadence and stamped from a
 * sampled clock. At start it can subscribe to process start and stop events, writes a startup
 * diagnostic, calls the orchestrator's startup reconciliation, then runs an immediate probe and
 * quota check. In one-shot mode it also sweeps and flushes, then stops the host. Otherwise it
 * wakes at the smallest cadence or on a session-activation signal and fires whichever ticks are
 * due. Tick failures are logged and swallowed, while cancellation unwinds to a finally block that
 * detaches handlers, flushes active usage under a 10-second budget and writes a stop diagnostic.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SolleTor.Keeper.MR.Options;
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Keeper.MR.Services;

public sealed class MonitoringWorker : BackgroundService
{
    /// <summary>
    /// Per-event time limit for process start and stop handling; each handler builds its own token
    /// from it, not linked to the host stopping token, so a slow orchestrator call is canceled
    /// after 30 seconds and logged as dropped.
    /// </summary>
    private static readonly TimeSpan ProcessEventBudget = TimeSpan.FromSeconds(30);

    private readonly MonitorOrchestrator _monitorOrchestrator;
    private readonly IMonitorRuntime _monitorRuntime;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly IProcessLifecycleWatcher _lifecycleWatcher;
    private readonly ITamperResistantClock _clock;
    private readonly HostExecutionOptions _executionOptions;
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly SessionActivationSignal _sessionSignal;
    private readonly ILogger<MonitoringWorker> _logger;
    private readonly bool _enableProcessLifecycleWatcher;
    /// <summary>
    /// Trimmed backend name, or "auto" when the setting is blank; in this class it is only reported
    /// in diagnostics and logs, never passed to the watcher.
    /// </summary>
    private readonly string _processLifecycleWatcherBackend;
    private readonly bool _enableUserActivityProbe;
    private readonly TimeSpan _sweepInterval;
    private readonly TimeSpan _liveQuotaCheckInterval;
    private readonly TimeSpan _usageFlushInterval;
    private readonly TimeSpan _coreSnapshotPersistInterval;
    private readonly TimeSpan _userActivityProbeInterval;
    private readonly TimeSpan _idleThreshold;

    public MonitoringWorker(
        MonitorOrchestrator monitorOrchestrator,
        IMonitorRuntime monitorRuntime,
        MonitorDiagnostics diagnostics,
        IProcessLifecycleWatcher lifecycleWatcher,
        ITamperResistantClock clock,
        HostExecutionOptions executionOptions,
        IHostApplicationLifetime applicationLifetime,
        SessionActivationSignal sessionSignal,
        IOptions<MonitoringOptions> options,
        ILogger<MonitoringWorker> logger)
    {
        _monitorOrchestrator = monitorOrchestrator;
        _monitorRuntime = monitorRuntime;
        _diagnostics = diagnostics;
        _lifecycleWatcher = lifecycleWatcher;
        _clock = clock;
        _executionOptions = executionOptions;
        _applicationLifetime = applicationLifetime;
        _sessionSignal = sessionSignal;
        _logger = logger;
        _enableProcessLifecycleWatcher = options.Value.EnableWmiProcessStartWatcher;
        _processLifecycleWatcherBackend = string.IsNullOrWhiteSpace(options.Value.ProcessLifecycleWatcherBackend)
            ? "auto"
            : options.Value.ProcessLifecycleWatcherBackend.Trim();
        _enableUserActivityProbe = options.Value.EnableUserActivityProbe;
        // Each cadence is clamped to at least one second, so a zero or negative setting cannot
        // make the loop's wait interval zero; for example SweepIntervalSeconds = 0 becomes a
        // 1-second sweep.
        _sweepInterval = TimeSpan.FromSeconds(Math.Max(1, options.Value.SweepIntervalSeconds));
        _liveQuotaCheckInterval = TimeSpan.FromSeconds(Math.Max(1, options.Value.LiveQuotaCheckIntervalSeconds));
        _usageFlushInterval = TimeSpan.FromSeconds(Math.Max(1, options.Value.UsageFlushIntervalSeconds));
        // Unlike the others this interval may be zero; here it is only reported in diagnostics and
        // the startup log.
        _coreSnapshotPersistInterval = TimeSpan.FromSeconds(Math.Max(0, options.Value.CoreSnapshotPersistIntervalSeconds));
        _userActivityProbeInterval = TimeSpan.FromSeconds(Math.Max(1, options.Value.UserActivityProbeIntervalSeconds));
        _idleThreshold = TimeSpan.FromSeconds(Math.Max(1, options.Value.IdleThresholdSeconds));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Handlers are attached before Start so events raised as soon as the watcher runs reach
        // them; the finally block detaches them and stops the watcher under the same flag.
        if (_enableProcessLifecycleWatcher)
        {
            _lifecycleWatcher.ProcessStarted += OnProcessStartedAsync;
            _lifecycleWatcher.ProcessStopped += OnProcessStoppedAsync;
            _lifecycleWatcher.Start();
        }

        // Records the effective, already clamped settings; RunForSeconds is null when no run
        // duration is configured.
        await _diagnostics.WriteAsync(
            "worker_started",
            new
            {
                ExecutionMode = DescribeExecutionMode(),
                SweepIntervalSeconds = (int)_sweepInterval.TotalSeconds,
                LiveQuotaCheckIntervalSeconds = (int)_liveQuotaCheckInterval.TotalSeconds,
                UsageFlushIntervalSeconds = (int)_usageFlushInterval.TotalSeconds,
                CoreSnapshotPersistIntervalSeconds = (int)_coreSnapshotPersistInterval.TotalSeconds,
                UserActivityProbeIntervalSeconds = (int)_userActivityProbeInterval.TotalSeconds,
                IdleThresholdSeconds = (int)_idleThreshold.TotalSeconds,
                DiagnosticsPath = _diagnostics.FilePath,
                ProcessLifecycleWatcherEnabled = _enableProcessLifecycleWatcher,
                ProcessLifecycleWatcherBackend = _processLifecycleWatcherBackend,
                UserActivityProbeEnabled = _enableUserActivityProbe,
                RunOnce = _executionOptions.RunOnce,
                RunForSeconds = _executionOptions.RunFor?.TotalSeconds
            },
            stoppingToken);

        _logger.LogInformation(
            "SolleTor monitoring worker started in {ExecutionMode} mode. Sweep every {SweepIntervalSeconds}s, live quota check every {QuotaCheckSeconds}s, usage flush every {UsageFlushSeconds}s, core snapshot persist every {CoreSnapshotPersistSeconds}s, user activity probe every {ActivityProbeSeconds}s. Process lifecycle watcher: {ProcessLifecycleEnabled} ({ProcessLifecycleBackend}). User activity probe: {ActivityProbeEnabled}.",
            DescribeExecutionMode(),
            (int)_sweepInterval.TotalSeconds,
            (int)_liveQuotaCheckInterval.TotalSeconds,
            (int)_usageFlushInterval.TotalSeconds,
            (int)_coreSnapshotPersistInterval.TotalSeconds,
            (int)_userActivityProbeInterval.TotalSeconds,
            _enableProcessLifecycleWatcher,
            _processLifecycleWatcherBackend,
            _enableUserActivityProbe);

        try
        {
            // Called once, before the clock is first sampled and before any tick is issued.
            await _monitorOrchestrator.ReconcileDisabledAccountsAtStartupAsync(stoppingToken);

            // The clock is sampled before UtcNow is read; the second argument is false on every
            // call in the loop and true only for the shutdown sample in the finally block.
            await _clock.SampleAsync(stoppingToken, false);
            var now = _clock.UtcNow;

            if (_enableUserActivityProbe)
            {
                // The first probe and quota check run immediately rather than after a full
                // interval, both stamped with the same start time.
                await RunTickSafelyAsync(MonitorTickKind.ActivityProbe, now, stoppingToken);
            }

            await RunTickSafelyAsync(MonitorTickKind.LiveQuotaCheck, now, stoppingToken);

            // One-shot mode runs each remaining tick kind once with the same timestamp and stops
            // the host; the return still passes through the finally block, so handler detach and
            // the shutdown flush run as well.
            if (_executionOptions.RunOnce)
            {
                await RunTickSafelyAsync(MonitorTickKind.Sweep, now, stoppingToken);
                await RunTickSafelyAsync(MonitorTickKind.UsageFlush, now, stoppingToken);
                _logger.LogInformation("SolleTor monitoring worker completed one one-shot cycle; stopping application.");
                _applicationLifetime.StopApplication();
                return;
            }

            // Only the first sweep is pulled forward: with a 300-second sweep interval it happens
            // 30 seconds after start, and every 300 seconds after that.
            var nextSweepUtc = now + GetInitialSweepDelay();
            var nextLiveQuotaCheckUtc = now + _liveQuotaCheckInterval;
            var nextUsageFlushUtc = now + _usageFlushInterval;
            var nextUserActivityProbeUtc = now + _userActivityProbeInterval;
            // Tick at the smallest active cadence (including the activity-probe cadence
            // when the probe is enabled) so the worker doesn't sleep past a scheduled tick.
            var tickInterval = TimeSpan.FromSeconds(
                Math.Min(
                    Math.Min(_sweepInterval.TotalSeconds, _liveQuotaCheckInterval.TotalSeconds),
                    _usageFlushInterval.TotalSeconds));
            // Example: sweep 60 s, quota check 15 s, flush 30 s gives a 15-second wait; with the
            // probe enabled at 5 s it drops to 5 seconds.
            if (_enableUserActivityProbe)
            {
                tickInterval = TimeSpan.FromSeconds(
                    Math.Min(tickInterval.TotalSeconds, _userActivityProbeInterval.TotalSeconds));
            }

            await _diagnostics.WriteAsync(
                "worker_loop_entering",
                new
                {
                    TickIntervalSeconds = (int)tickInterval.TotalSeconds,
                    NextSweepUtc = nextSweepUtc,
                    NextLiveQuotaCheckUtc = nextLiveQuotaCheckUtc,
                    NextUsageFlushUtc = nextUsageFlushUtc,
                    NextUserActivityProbeUtc = nextUserActivityProbeUtc
                },
                stoppingToken);

            // Each pass checks due times in a fixed order (probe, quota check, flush, sweep) and
            // several may fire in one pass; each next due time is computed from the clock after
            // its tick ends, so a slow tick shifts later ticks instead of causing catch-up runs.
            while (!stoppingToken.IsCancellationRequested)
            {
                // Block until either the tick interval elapses OR a session-activation
                // signal fires, so a newly active session is handled without waiting
                // for the next scheduled tick.
                var sessionActivated = await _sessionSignal.WaitAsync(tickInterval, stoppingToken);
                // Re-sampled after the wait so the due-time comparisons below use the current time
                // rather than the time before blocking.
                await _clock.SampleAsync(stoppingToken, false);
                now = _clock.UtcNow;

                if (sessionActivated)
                {
                    // Run a live quota check right away and push nextLiveQuotaCheckUtc
                    // forward so the next periodic check waits its full interval.
                    await RunTickSafelyAsync(MonitorTickKind.LiveQuotaCheck, now, stoppingToken);
                    nextLiveQuotaCheckUtc = _clock.UtcNow + _liveQuotaCheckInterval;
                }

                // Each due tick re-samples the clock first, because earlier ticks in the same pass
                // may have taken time and the new tick needs its own timestamp.
                if (_enableUserActivityProbe && _clock.UtcNow >= nextUserActivityProbeUtc)
                {
                    await _clock.SampleAsync(stoppingToken, false);
                    now = _clock.UtcNow;
                    await RunTickSafelyAsync(MonitorTickKind.ActivityProbe, now, stoppingToken);
                    nextUserActivityProbeUtc = _clock.UtcNow + _userActivityProbeInterval;
                }

                if (_clock.UtcNow >= nextLiveQuotaCheckUtc)
                {
                    await _clock.SampleAsync(stoppingToken, false);
                    now = _clock.UtcNow;
                    await RunTickSafelyAsync(MonitorTickKind.LiveQuotaCheck, now, stoppingToken);
                    nextLiveQuotaCheckUtc = _clock.UtcNow + _liveQuotaCheckInterval;
                }

                if (_clock.UtcNow >= nextUsageFlushUtc)
                {
                    await _clock.SampleAsync(stoppingToken, false);
                    now = _clock.UtcNow;
                    await RunTickSafelyAsync(MonitorTickKind.UsageFlush, now, stoppingToken);
                    nextUsageFlushUtc = _clock.UtcNow + _usageFlushInterval;
                }

                // Example: a sweep that finishes at t = 1000 s with a 300-second interval is next
                // due at t = 1300 s.
                if (_clock.UtcNow >= nextSweepUtc)
                {
                    await _clock.SampleAsync(stoppingToken, false);
                    now = _clock.UtcNow;
                    await RunTickSafelyAsync(MonitorTickKind.Sweep, now, stoppingToken);
                    nextSweepUtc = _clock.UtcNow + _sweepInterval;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Reached only when the stopping token caused the cancellation, including one rethrown
            // by RunTickSafelyAsync; a cancellation from any other source falls to the general
            // handler below.
            _logger.LogInformation("SolleTor monitoring worker is stopping.");
        }
        catch (Exception exception)
        {
            try
            {
                // Uses CancellationToken.None so the failure record is still attempted even if the
                // stopping token is canceled by now.
                await _diagnostics.WriteAsync(
                    "worker_failed",
                    new
                    {
                        ExecutionMode = DescribeExecutionMode(),
                        ExceptionType = exception.GetType().Name,
                        exception.Message
                    },
                    CancellationToken.None);
            }
            catch (Exception diagnosticsException) when (diagnosticsException is not OperationCanceledException)
            {
                // The logging wrappers swallow logger exceptions so reporting this failure cannot
                // throw out of the catch block.
                TryLogWarning(diagnosticsException, "Failed to write worker_failed diagnostic.");
            }

            TryLogError(exception, "SolleTor monitoring worker failed.");

            // The normal one-shot path already called StopApplication, but this failure skipped
            // it, so the host is stopped here; in other modes the method just returns after the
            // finally block.
            if (_executionOptions.RunOnce)
            {
                _applicationLifetime.StopApplication();
            }
        }
        finally
        {
            // Mirrors the subscription made at startup under the same flag, and happens before the
            // final clock sample and flush.
            if (_enableProcessLifecycleWatcher)
            {
                _lifecycleWatcher.ProcessStarted -= OnProcessStartedAsync;
                _lifecycleWatcher.ProcessStopped -= OnProcessStoppedAsync;
                _lifecycleWatcher.Stop();
            }

            // One 10-second budget covers both the final clock sample and the usage flush; the
            // stopping token may already be canceled, so it cannot be used here.
            using var flushTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                // Only a timeout is ignored here, so a sample that runs out of budget still lets
                // the flush be attempted, using the last sampled time.
                await _clock.SampleAsync(flushTimeout.Token, true);
            }
            catch (OperationCanceledException)
            {
            }

            try
            {
                await _monitorOrchestrator.FlushActiveUsageAsync(_clock.UtcNow, "shutdown_flush", flushTimeout.Token);
            }
            catch (OperationCanceledException)
            {
            }

            // StoppingRequested tells a host stop apart from one-shot completion or a failure,
            // which end the loop without the token being canceled.
            await _diagnostics.WriteAsync(
                "worker_stopped",
                new
                {
                    ExecutionMode = DescribeExecutionMode(),
                    ProcessLifecycleWatcherEnabled = _enableProcessLifecycleWatcher,
                    ProcessLifecycleWatcherBackend = _processLifecycleWatcherBackend,
                    UserActivityProbeEnabled = _enableUserActivityProbe,
                    StoppingRequested = stoppingToken.IsCancellationRequested
                },
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Wraps one runtime tick: a cancellation from the stopping token is recorded and rethrown so
    /// the main loop ends, while any other exception, including a cancellation from elsewhere, is
    /// recorded and swallowed so the worker continues.
    /// </summary>
    private async Task RunTickSafelyAsync(MonitorTickKind tickKind, DateTimeOffset occurredAtUtc, CancellationToken stoppingToken)
    {
        try
        {
            await _monitorRuntime.TickAsync(new MonitorTick(tickKind, occurredAtUtc), stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            try
            {
                // CancellationToken.None because the stopping token is already canceled and would
                // abort this write.
                await _diagnostics.WriteAsync(
                    "worker_tick_canceled",
                    new
                    {
                        TickKind = tickKind.ToString(),
                        OccurredAtUtc = occurredAtUtc,
                        StoppingRequested = true
                    },
                    CancellationToken.None);
            }
            catch (Exception diagnosticsException) when (diagnosticsException is not OperationCanceledException)
            {
                _logger.LogWarning(
                    diagnosticsException,
                    "Failed to write worker_tick_canceled diagnostic for {TickKind}.",
                    tickKind);
            }

            throw;
        }
        catch (Exception exception)
        {
            try
            {
                // Passes the stopping token, so a cancellation during this write is not caught by
                // the filter below and leaves the method, ending the loop like a canceled tick.
                await _diagnostics.WriteAsync(
                    "worker_tick_failed",
                    new
                    {
                        TickKind = tickKind.ToString(),
                        OccurredAtUtc = occurredAtUtc,
                        ExceptionType = exception.GetType().Name,
                        exception.Message
                    },
                    stoppingToken);
            }
            catch (Exception diagnosticsException) when (diagnosticsException is not OperationCanceledException)
            {
                TryLogWarning(diagnosticsException, "Failed to write worker_tick_failed diagnostic for {TickKind}.", tickKind);
            }

            TryLogError(exception, "SolleTor monitoring tick {TickKind} failed; worker will continue.", tickKind);
        }
    }

    /// <summary>
    /// Swallows any exception from the logger itself so failure reporting inside catch blocks
    /// cannot raise a new exception.
    /// </summary>
    private void TryLogError(Exception exception, string message, params object[] args)
    {
        try
        {
            _logger.LogError(exception, message, args);
        }
        catch
        {
        }
    }

    private void TryLogWarning(Exception exception, string message, params object[] args)
    {
        try
        {
            _logger.LogWarning(exception, message, args);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Precedence is RunOnce, then RunFor, then RunInConsole; for example RunOnce true with RunFor
    /// set still reports "one-shot".
    /// </summary>
    private string DescribeExecutionMode()
    {
        if (_executionOptions.RunOnce)
        {
            return "one-shot";
        }

        if (_executionOptions.RunFor is not null)
        {
            return "bounded-console";
        }

        return _executionOptions.RunInConsole ? "console" : "service";
    }

    /// <summary>
    /// Delay before the worker's first sweep: the sweep interval, capped at 30 seconds.
    /// </summary>
    private TimeSpan GetInitialSweepDelay()
    {
        var maxDelay = TimeSpan.FromSeconds(30);
        return _sweepInterval <= maxDelay ? _sweepInterval : maxDelay;
    }

    /// <summary>
    /// Removing these method groups at shutdown detaches the handlers added at startup, because
    /// delegates compare equal by target and method.
    /// </summary>
    private Task OnProcessStartedAsync(int processId, string rawProcessName)
        => HandleProcessStartedAsync(processId, rawProcessName);

    private Task OnProcessStoppedAsync(int processId)
        => HandleProcessStoppedAsync(processId);

    /// <summary>
    /// The event is stamped with the clock's last sampled time, without a fresh sample;
    /// cancellation here can only come from the 30-second budget and is logged as a dropped event,
    /// and other exceptions are logged rather than rethrown.
    /// </summary>
    private async Task HandleProcessStartedAsync(int processId, string rawProcessName)
    {
        using var timeout = new CancellationTokenSource(ProcessEventBudget);
        try
        {
            await _monitorOrchestrator.HandleProcessStartedAsync(processId, rawProcessName, _clock.UtcNow, timeout.Token);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning(
                "Process start event for {ProcessId} ({ProcessName}) was dropped after {BudgetSeconds}s; the process is unwatched until the next sweep.",
                processId, rawProcessName, ProcessEventBudget.TotalSeconds);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to handle process start event for {ProcessId}.", processId);
        }
    }

    /// <summary>
    /// Same pattern as process start handling: own 30-second budget, last sampled clock time,
    /// timeout logged as a dropped event and other exceptions logged.
    /// </summary>
    private async Task HandleProcessStoppedAsync(int processId)
    {
        using var timeout = new CancellationTokenSource(ProcessEventBudget);
        try
        {
            await _monitorOrchestrator.HandleProcessStoppedAsync(processId, _clock.UtcNow, timeout.Token);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Process stop event for {ProcessId} was dropped after {BudgetSeconds}s.", processId, ProcessEventBudget.TotalSeconds);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to handle process stop event for {ProcessId}.", processId);
        }
    }
}
