/*
 * Listens for WMI process start and stop traces in root\cimv2 and passes each event on to the
 * ProcessStarted(pid, name) or ProcessStopped(pid) subscribers. Start connects the shared scope
 * and creates both watchers; a ManagementException or UnauthorizedAccessException is logged and
 * reported as false. Stop unhooks, stops and disposes each watcher and sets its field to null, and
 * Dispose calls Stop. The two handlers read the event fields, write an optional diagnostics row
 * and call the subscriber without awaiting it, logging any exception at debug level.
 */
using System.Management;
using SolleTor.Keeper.MR.Options;
using ComponentModelComponent = System.ComponentModel.Component;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MonitorDiagnostics = SolleTor.Keeper.MR.Services.MonitorDiagnostics;

namespace SolleTor.Keeper.MR.Services;

public sealed class WmiProcessLifecycleWatcher : IProcessLifecycleWatcher
{
    /// <summary>
    /// A static scope shared by every instance and connected in Start.
    /// </summary>
    private static readonly ManagementScope CimV2Scope = new(@"\\.\root\cimv2");

    private readonly ILogger<WmiProcessLifecycleWatcher> _logger;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly ProcessMetadataResolver _metadataResolver;
    private readonly bool _enableVerboseProcessDiagnostics;
    private ManagementEventWatcher? _startWatcher;
    private ManagementEventWatcher? _stopWatcher;

    public WmiProcessLifecycleWatcher(
        ILogger<WmiProcessLifecycleWatcher> logger,
        MonitorDiagnostics diagnostics,
        ProcessMetadataResolver metadataResolver,
        IOptions<MonitoringOptions> options)
    {
        _logger = logger;
        _diagnostics = diagnostics;
        _metadataResolver = metadataResolver;
        // Read once at construction, so a later change to the options does not switch verbose
        // logging on or off.
        _enableVerboseProcessDiagnostics = options.Value.EnableVerboseProcessDiagnostics;
    }

    public event Func<int, string, Task>? ProcessStarted;

    public event Func<int, Task>? ProcessStopped;

    /// <summary>
    /// Returns true only after both watchers have started; exceptions of other types propagate to
    /// the caller.
    /// </summary>
    public bool Start()
    {
        try
        {
            CimV2Scope.Connect();

            var startQuery = new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace");
            _startWatcher = new ManagementEventWatcher(CimV2Scope, startQuery);
            _startWatcher.EventArrived += OnStartArrived;
            _startWatcher.Start();

            var stopQuery = new WqlEventQuery("SELECT * FROM Win32_ProcessStopTrace");
            _stopWatcher = new ManagementEventWatcher(CimV2Scope, stopQuery);
            _stopWatcher.EventArrived += OnStopArrived;
            _stopWatcher.Start();

            _logger.LogInformation("WMI process lifecycle watchers started (start + stop traces).");
            return true;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Unable to start WMI process lifecycle watchers. Periodic sweeps will remain active.");
            return false;
        }
    }

    /// <summary>
    /// Can be called more than once, because each watcher is handled only while its field is
    /// non-null and the field is set to null afterwards.
    /// </summary>
    public void Stop()
    {
        if (_startWatcher is not null)
        {
            // The handler is removed before stopping so that later events from this watcher are
            // not passed on.
            _startWatcher.EventArrived -= OnStartArrived;
            _startWatcher.Stop();
            _startWatcher.Dispose();
            _startWatcher = null;
        }

        if (_stopWatcher is not null)
        {
            _stopWatcher.EventArrived -= OnStopArrived;
            _stopWatcher.Stop();
            _stopWatcher.Dispose();
            _stopWatcher = null;
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private void OnStartArrived(object sender, EventArrivedEventArgs eventArgs)
    {
        // Copies the event to a local so that an unsubscribe after the null check cannot leave a
        // null delegate to invoke.
        var callback = ProcessStarted;
        if (callback is null)
        {
            return;
        }

        try
        {
            // A ProcessID value that cannot be converted throws into the catch below, and the
            // event is dropped.
            var processId = Convert.ToInt32(eventArgs.NewEvent["ProcessID"]);
            var processName = eventArgs.NewEvent["ProcessName"]?.ToString() ?? string.Empty;
            if (_enableVerboseProcessDiagnostics)
            {
                // The write is discarded and not awaited, so logging does not delay the callback;
                // the metadata lookup itself still runs synchronously.
                _ = _diagnostics.WriteAsync(
                    "process_lifecycle_event",
                    new
                    {
                        source = "wmi",
                        phase = "start",
                        process_id = processId,
                        process_name = processName,
                        metadata = _metadataResolver.Resolve(processId, processName)
                    });
            }

            // The returned Task is not awaited, so this catch sees only exceptions thrown before
            // the subscriber's first asynchronous step.
            callback(processId, processName);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to dispatch WMI process start event.");
        }
    }

    private void OnStopArrived(object sender, EventArrivedEventArgs eventArgs)
    {
        // Uses the same local copy of the event as the start handler.
        var callback = ProcessStopped;
        if (callback is null)
        {
            return;
        }

        try
        {
            var processId = Convert.ToInt32(eventArgs.NewEvent["ProcessID"]);
            if (_enableVerboseProcessDiagnostics)
            {
                _ = _diagnostics.WriteAsync(
                    "process_lifecycle_event",
                    new
                    {
                        source = "wmi",
                        phase = "stop",
                        process_id = processId,
                        metadata = _metadataResolver.Resolve(processId, string.Empty)
                    });
            }

            // As in the start handler, the Task from the subscriber is not awaited.
            callback(processId);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to dispatch WMI process stop event.");
        }
    }
}
