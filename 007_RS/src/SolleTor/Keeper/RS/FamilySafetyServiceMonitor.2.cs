/*
 * Keeps the WpcMonSvc service checked and repaired by sending three triggers into QueueCheck: a
 * WMI watcher on the service instance, a registry watcher on its Services key, and a one-minute
 * timer. QueueCheck runs CheckAndRepairAsync on the thread pool. A one-slot semaphore lets a
 * single check run at a time, and triggers that arrive meanwhile set a pending flag so the running
 * check loops once more instead of stacking. Checks are spaced at least fifteen seconds apart.
 * Results where something was attempted or the service is unhealthy are raised through
 * RepairChecked, and failures go through OnError.
 */
namespace SolleTor.Keeper.RS;

using System;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using SolleTor.Keeper.Windows;
using Microsoft.Extensions.Logging;

public sealed class FamilySafetyServiceMonitor : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Minimum gap between the end of one check and the start of the next; if the last check
    /// finished 5 s ago, the next waits 10 s.
    /// </summary>
    private static readonly TimeSpan CheckCooldown = TimeSpan.FromSeconds(15);
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _repairLock = new(1, 1);
    private readonly CancellationTokenSource _stopCts = new();
    private ManagementEventWatcher? _serviceWatcher;
    private ManagementEventWatcher? _registryWatcher;
    private Timer? _pollTimer;
    private bool _isStarted;
    /// <summary>
    /// Set to 1 when a trigger arrives while a check holds the lock; read and written only through
    /// Interlocked.
    /// </summary>
    private int _pendingCheck;
    /// <summary>
    /// UTC ticks of the last completed check; it starts at 0, so the first check never waits.
    /// </summary>
    private long _lastCheckCompletedTicks;

    public FamilySafetyServiceMonitor(ILogger logger)
    {
        _logger = logger;
    }

    public event EventHandler<FamilySafetyServiceRepairEventArgs>? RepairChecked;

    public event EventHandler<Exception>? OnError;

    public void Start()
    {
        if (_isStarted)
            return;

        StartServiceWatcher();
        StartRegistryWatcher();
        // A due time of zero runs a check right at start. Watcher start failures are only logged,
        // so this timer is the trigger that is always present.
        _pollTimer = new Timer(_ => QueueCheck("one-minute fallback service check"), null, TimeSpan.Zero, PollInterval);
        _isStarted = true;
        _logger.LogInformation("Family Safety service monitor started with one-minute polling fallback.");
    }

    public void QueueCheck(string reason)
    {
        if (_stopCts.IsCancellationRequested)
            return;

        // Fire-and-forget; CheckAndRepairAsync catches its own exceptions. Stop alone never
        // cancels the token, so only Dispose makes this return early.
        _ = Task.Run(async () => await CheckAndRepairAsync(reason, _stopCts.Token));
    }

    public void Stop()
    {
        // Lets Stop be called repeatedly or before Start without doing anything.
        if (!_isStarted && _serviceWatcher is null && _registryWatcher is null && _pollTimer is null)
            return;

        _logger.LogInformation("Stopping Family Safety service monitor...");

        // The handler is detached before the watcher stops, so late events no longer queue checks.
        StopWatcher(_serviceWatcher, OnServiceEventArrived);
        _serviceWatcher = null;

        StopWatcher(_registryWatcher, OnRegistryEventArrived);
        _registryWatcher = null;

        _pollTimer?.Dispose();
        _pollTimer = null;
        _isStarted = false;
    }

    public void Dispose()
    {
        // Cancelling first aborts an in-flight cooldown delay or repair and makes later QueueCheck
        // calls return.
        _stopCts.Cancel();
        Stop();
    }

    private void StartServiceWatcher()
    {
        try
        {
            var scope = new ManagementScope(@"\\.\root\cimv2");
            scope.Connect();
            // WITHIN 2 has WMI poll every two seconds; __InstanceOperationEvent covers creation,
            // deletion and modification of the service.
            _serviceWatcher = new ManagementEventWatcher(scope,
                new WqlEventQuery(@"SELECT * FROM __InstanceOperationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_Service' AND TargetInstance.Name = 'WpcMonSvc'"));
            _serviceWatcher.EventArrived += OnServiceEventArrived;
            _serviceWatcher.Start();
            _logger.LogInformation("Family Safety service WMI watcher started.");
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not start Family Safety service WMI watcher. Polling fallback remains active.");
            OnError?.Invoke(this, ex);
        }
    }

    private void StartRegistryWatcher()
    {
        try
        {
            var scope = new ManagementScope(@"\\.\root\default");
            scope.Connect();
            // The event fires on any change under the key. It carries no detail, so its handler
            // only queues a check.
            _registryWatcher = new ManagementEventWatcher(scope,
                new WqlEventQuery(@"SELECT * FROM RegistryTreeChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' AND RootPath = 'SYSTEM\\CurrentControlSet\\Services\\WpcMonSvc'"));
            _registryWatcher.EventArrived += OnRegistryEventArrived;
            _registryWatcher.Start();
            _logger.LogInformation("Family Safety service registry watcher started.");
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not start Family Safety service registry watcher. Polling fallback remains active.");
            OnError?.Invoke(this, ex);
        }
    }

    private void OnServiceEventArrived(object sender, EventArrivedEventArgs args)
    {
        _logger.LogWarning("Family Safety service WMI change detected; checking service state.");
        QueueCheck("WMI service change event");
    }

    private void OnRegistryEventArrived(object sender, EventArrivedEventArgs args)
    {
        QueueCheck("Services registry tree change event");
    }

    private async Task CheckAndRepairAsync(string reason, CancellationToken cancellationToken)
    {
        // A zero timeout tries the lock without waiting. If a check is running, the flag is set
        // and this call returns, so bursts of triggers collapse into one extra pass.
        var lockTaken = await _repairLock.WaitAsync(0, cancellationToken);
        if (!lockTaken)
        {
            Interlocked.Exchange(ref _pendingCheck, 1);
            return;
        }

        try
        {
            var currentReason = reason;
            do
            {
                // If the last check completed at T and now is T+4 s, elapsed is 4 s and the delay
                // below is 11 s.
                var elapsed = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastCheckCompletedTicks));
                if (elapsed < CheckCooldown)
                    await Task.Delay(CheckCooldown - elapsed, cancellationToken);

                // The flag is cleared before the repair, so a trigger during the repair sets it
                // again and causes another loop pass.
                Interlocked.Exchange(ref _pendingCheck, 0);
                var result = await FamilySafetyServiceRepair.EnsureRestoredAndRunningAsync(currentReason, cancellationToken);
                Interlocked.Exchange(ref _lastCheckCompletedTicks, DateTime.UtcNow.Ticks);
                ReportResult(currentReason, result);
                // Later passes come from merged triggers whose own reasons were dropped, so a
                // generic reason is used.
                currentReason = "queued Family Safety service check";
            }
            while (Interlocked.CompareExchange(ref _pendingCheck, 0, 1) == 1 && !cancellationToken.IsCancellationRequested);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The keeper is stopping.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Family Safety service monitor check failed.");
            OnError?.Invoke(this, ex);
        }
        finally
        {
            // Runs only when the lock was taken, because the early return sits before the try.
            _repairLock.Release();
        }
    }

    private void ReportResult(string reason, FamilySafetyServiceRepairResult result)
    {
        // Plain healthy passes are logged at debug only, and subscribers are not notified of them.
        if (result.RepairAttempted || result.StartAttempted || !result.IsHealthy)
        {
            _logger.LogWarning("Family Safety service monitor result. Healthy: {Healthy}; repair attempted: {RepairAttempted}; message: {Message}",
                result.IsHealthy, result.RepairAttempted, result.Message);
            RepairChecked?.Invoke(this, new FamilySafetyServiceRepairEventArgs(reason, result));
            return;
        }

        _logger.LogDebug("Family Safety service monitor check passed: {Reason}", reason);
    }

    private static void StopWatcher(ManagementEventWatcher? watcher, EventArrivedEventHandler handler)
    {
        if (watcher is null)
            return;

        watcher.EventArrived -= handler;
        try
        {
            // Stop can throw ManagementException; the watcher is still disposed after it.
            watcher.Stop();
        }
        catch (ManagementException)
        {
            // Disposal still releases the WMI watcher.
        }

        watcher.Dispose();
    }
}

/// <summary>
/// Carries the trigger reason and the repair result to RepairChecked subscribers.
/// </summary>
public sealed record FamilySafetyServiceRepairEventArgs(string Reason, FamilySafetyServiceRepairResult Result);
