/*
 * Keeps the WpcMonSvc Windows service checked and repaired by sending three triggers into one
 * serialized repair routine: a WMI watcher on the service instance, a registry watcher on its
 * Services key, and a one-minute timer that also fires as soon as Start runs. Each trigger calls
 * QueueCheck, which runs CheckAndRepairAsync on the thread pool. A non-blocking lock lets one
 * check run at a time, and later triggers only set a pending flag that makes the running check
 * loop once more. Checks are spaced at least 15 seconds apart. Results are logged and raised
 * through RepairChecked, and failures through OnError.
 */
using System.Management;
using SolleTor.Keeper.Windows;
using Microsoft.Extensions.Logging;

namespace SolleTor.Keeper.RS;

public sealed class FamilySafetyServiceMonitor : IDisposable
{
	private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);
	/// <summary>
	/// Minimum gap between the end of one check and the start of the next; a check starting 4
	/// seconds after the last one finished first waits 11 seconds.
	/// </summary>
	private static readonly TimeSpan CheckCooldown = TimeSpan.FromSeconds(15);
	private readonly ILogger _logger;
	/// <summary>
	/// Taken with a zero timeout, so a caller that misses it never waits and only marks
	/// _pendingCheck.
	/// </summary>
	private readonly SemaphoreSlim _repairLock = new SemaphoreSlim(1, 1);
	private readonly CancellationTokenSource _stopCts = new CancellationTokenSource();
	private ManagementEventWatcher? _serviceWatcher;
	private ManagementEventWatcher? _registryWatcher;
	private Timer? _pollTimer;
	private bool _isStarted;
	/// <summary>
	/// Set to 1 when a check is requested while another holds _repairLock; accessed with
	/// Interlocked because timer, WMI and thread-pool threads all touch it.
	/// </summary>
	private int _pendingCheck;
	/// <summary>
	/// UTC ticks of the last finished check; it starts at zero, so the first elapsed time is huge
	/// and the first check runs without delay.
	/// </summary>
	private long _lastCheckCompletedTicks;
	/// <summary>
	/// Defaults to the real service repair; the internal constructor replaces it.
	/// </summary>
	private readonly Func<string, CancellationToken, Task<FamilySafetyServiceRepairResult>> _repair = FamilySafetyServiceRepair.EnsureRestoredAndRunningAsync;

	public event EventHandler<FamilySafetyServiceRepairEventArgs>? RepairChecked;
	public event EventHandler<Exception>? OnError;

	public FamilySafetyServiceMonitor(ILogger logger)
	{
		_logger = logger;
	}

	/// <summary>Checks through <paramref name="repair"/> in place of the Windows service and registry (tests).</summary>
	internal FamilySafetyServiceMonitor(ILogger logger, Func<string, CancellationToken, Task<FamilySafetyServiceRepairResult>> repair) : this(logger)
	{
		_repair = repair;
	}

	public void Start()
	{
		// Repeated Start calls are ignored, so watchers and timers are not duplicated.
		if (_isStarted) return;
		StartServiceWatcher();
		StartRegistryWatcher();
		// A due time of zero checks at once; the timer is created even when both watchers failed
		// to start.
		_pollTimer = new Timer(delegate { QueueCheck("one-minute fallback service check"); }, null, TimeSpan.Zero, PollInterval);
		_isStarted = true;
		_logger.LogInformation("Family Safety service monitor started with one-minute polling fallback.");
	}

	public void QueueCheck(string reason)
	{
		// After Dispose cancels _stopCts, new triggers are dropped; the task is not awaited, so
		// CheckAndRepairAsync handles its own exceptions.
		if (!_stopCts.IsCancellationRequested)
		{
			Task.Run(async delegate
			{
				await CheckAndRepairAsync(reason, _stopCts.Token);
			});
		}
	}

	public void Stop()
	{
		// The fields are checked as well, so a Start that threw before setting _isStarted still
		// has its watchers and timer released.
		if (_isStarted || _serviceWatcher != null || _registryWatcher != null || _pollTimer != null)
		{
			_logger.LogInformation("Stopping Family Safety service monitor...");
			StopWatcher(_serviceWatcher, OnServiceEventArrived);
			_serviceWatcher = null;
			StopWatcher(_registryWatcher, OnRegistryEventArrived);
			_registryWatcher = null;
			_pollTimer?.Dispose();
			_pollTimer = null;
			_isStarted = false;
		}
	}

	public void Dispose()
	{
		// Cancelling first stops in-flight waits and blocks new QueueCheck work before the
		// watchers are torn down.
		_stopCts.Cancel();
		Stop();
	}

	private void StartServiceWatcher()
	{
		try
		{
			ManagementScope managementScope = new ManagementScope("\\\\.\\root\\cimv2");
			managementScope.Connect();
			// WITHIN 2 makes WMI poll every 2 seconds for creation, modification or deletion of
			// the service instance.
			_serviceWatcher = new ManagementEventWatcher(managementScope, new WqlEventQuery("SELECT * FROM __InstanceOperationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_Service' AND TargetInstance.Name = 'WpcMonSvc'"));
			_serviceWatcher.EventArrived += OnServiceEventArrived;
			_serviceWatcher.Start();
			_logger.LogInformation("Family Safety service WMI watcher started.");
		}
		catch (Exception ex) when (ex is ManagementException || ex is UnauthorizedAccessException)
		{
			_logger.LogWarning(ex, "Could not start Family Safety service WMI watcher. Polling fallback remains active.");
			this.OnError?.Invoke(this, ex);
		}
	}

	private void StartRegistryWatcher()
	{
		try
		{
			ManagementScope managementScope = new ManagementScope("\\\\.\\root\\default");
			managementScope.Connect();
			// Backslashes are escaped twice, once for C# and once for WQL; the event fires for
			// changes to the key or anything beneath it.
			_registryWatcher = new ManagementEventWatcher(managementScope, new WqlEventQuery("SELECT * FROM RegistryTreeChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' AND RootPath = 'SYSTEM\\\\CurrentControlSet\\\\Services\\\\WpcMonSvc'"));
			_registryWatcher.EventArrived += OnRegistryEventArrived;
			_registryWatcher.Start();
			_logger.LogInformation("Family Safety service registry watcher started.");
		}
		catch (Exception ex) when (ex is ManagementException || ex is UnauthorizedAccessException)
		{
			_logger.LogWarning(ex, "Could not start Family Safety service registry watcher. Polling fallback remains active.");
			this.OnError?.Invoke(this, ex);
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
		// A zero timeout returns false at once when another check holds the lock, which sends the
		// call to the else branch.
		if (await _repairLock.WaitAsync(0, cancellationToken))
		{
			try
			{
				string currentReason = reason;
				do
				{
					// Example: the last check finished 10 s ago, so elapsed is 10 s, which is
					// under 15 s, and the check delays 5 s.
					TimeSpan elapsed = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastCheckCompletedTicks));
					if (elapsed < CheckCooldown)
					{
						await Task.Delay(CheckCooldown - elapsed, cancellationToken);
					}
					// The flag is cleared before the repair, so a trigger arriving during it sets
					// the flag again and the while condition runs one more pass.
					Interlocked.Exchange(ref _pendingCheck, 0);
					FamilySafetyServiceRepairResult result = await _repair(currentReason, cancellationToken);
					Interlocked.Exchange(ref _lastCheckCompletedTicks, DateTime.UtcNow.Ticks);
					ReportResult(currentReason, result);
					// Later passes serve merged requests, so their original reasons are not kept.
					currentReason = "queued Family Safety service check";
				}
				while (Interlocked.CompareExchange(ref _pendingCheck, 0, 1) == 1 && !cancellationToken.IsCancellationRequested);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Family Safety service monitor check failed.");
				this.OnError?.Invoke(this, ex);
			}
			finally
			{
				_repairLock.Release();
			}
		}
		else
		{
			// Several requests made while a check runs collapse into one extra pass.
			Interlocked.Exchange(ref _pendingCheck, 1);
		}
	}

	private void ReportResult(string reason, FamilySafetyServiceRepairResult result)
	{
		// Only repairs, start attempts or unhealthy results log as warnings; RepairChecked is
		// raised for every result.
		if (result.RepairAttempted || result.StartAttempted || !result.IsHealthy)
		{
			_logger.LogWarning("Family Safety service monitor result. Healthy: {Healthy}; repair attempted: {RepairAttempted}; message: {Message}", result.IsHealthy, result.RepairAttempted, result.Message);
		}
		else
		{
			_logger.LogDebug("Family Safety service monitor check passed: {Reason}", reason);
		}
		this.RepairChecked?.Invoke(this, new FamilySafetyServiceRepairEventArgs(reason, result));
	}

	private static void StopWatcher(ManagementEventWatcher? watcher, EventArrivedEventHandler handler)
	{
		if (watcher != null)
		{
			// The handler is detached before stopping, so no further events reach QueueCheck
			// during shutdown.
			watcher.EventArrived -= handler;
			try
			{
				// A ManagementException from Stop is ignored so that Dispose still runs.
				watcher.Stop();
			}
			catch (ManagementException)
			{
			}
			watcher.Dispose();
		}
	}
}
