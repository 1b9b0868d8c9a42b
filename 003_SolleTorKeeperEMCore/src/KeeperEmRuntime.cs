/*
 * Turns each response from the companion pipe into on-screen alerts, device locks and window
 * closes, and writes telemetry for every step. RunAsync subscribes to the client and passes each
 * response to HandleResponseAsync. That method raises ResponseReceived, records quota transitions,
 * shows notifications and then guidance through the alert sink, and finally applies the
 * device-lock command and any process-close commands. Because the same state comes back in later
 * snapshots, the runtime keeps command ids and per-key quota states between responses. It uses
 * them to repeat neither an alert, a lock, a close nor a telemetry event. Diagnostic text goes to
 * a per-session file, and a semaphore serializes the writes.
 */
using System.Text.Json;
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.EM.Core;

/// <summary>
/// The dedupe fields below are plain fields and collections with no locking, and only the log file
/// writer is serialized.
/// </summary>
public sealed class KeeperEmRuntime
{
    private readonly ICompanionClient _companionClient;
    private readonly IDeviceLocker _deviceLocker;
    private readonly IKeeperEmAlertSink _alertSink;
    private readonly KeeperEmRuntimeOptions _options;
    /// <summary>
    /// Optional; when null, process-close commands are still recorded and telemetered, but no
    /// window is closed.
    /// </summary>
    private readonly IWindowCloser? _windowCloser;

    // Instructions tail appended to every user-facing time message so a kid who
    // saw it always knows what to do next.
    private const string AskForMoreTimeHint = "Right-click the SolleTor clock in your taskbar and choose \"Ask for more time\".";

    /// <summary>
    /// Raised synchronously at the start of every HandleResponseAsync call, before any alert is
    /// shown, so a throwing handler stops the rest of that response.
    /// </summary>
    public event Action<CompanionPipeResponse>? ResponseReceived;

    /// <summary>
    /// Serializes appends to the session log, which both this class and the companion client's
    /// diagnostic callback write through.
    /// </summary>
    private readonly SemaphoreSlim _logSemaphore = new(1, 1);
    /// <summary>
    /// Id of the lock command whose alert was last shown, or empty for none. It is reset when a
    /// response carries no lock command, so the same id reappearing later alerts again.
    /// </summary>
    private string _lastNotifiedDeviceLockCommandId = string.Empty;
    /// <summary>
    /// Id of the lock command that last locked successfully; it stays unchanged after a failed lock
    /// so the next snapshot retries.
    /// </summary>
    private string _lastExecutedDeviceLockCommandId = string.Empty;
    // Graceful close commands are per-PID one-shots; remember WHICH commands
    // we already executed so a repeated snapshot doesn't re-fire WM_CLOSE.
    private readonly HashSet<string> _handledProcessCloseCommandIds = new(StringComparer.OrdinalIgnoreCase);
    // Last known quota state per tracking key, so we only telemetry transitions
    // (e.g. running -> warning), not every poll of a static quota state.
    private readonly Dictionary<string, string> _lastQuotaStates = new(StringComparer.OrdinalIgnoreCase);

    public KeeperEmRuntime(
        ICompanionClient companionClient,
        IDeviceLocker deviceLocker,
        IKeeperEmAlertSink alertSink,
        KeeperEmRuntimeOptions options,
        IWindowCloser? windowCloser = null)
    {
        _companionClient = companionClient;
        _deviceLocker = deviceLocker;
        _alertSink = alertSink;
        _options = options;
        _windowCloser = windowCloser;
        // Routes the companion client's diagnostic messages into the same per-session log file.
        _companionClient.OnDiagnosticLog = (msg) => LogToFileAsync(msg);
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        await LogToFileAsync("KeeperEmRuntime starting...");
        // Set on the first received response, so a subscription that ends before any response
        // never writes pipe_connected.
        var connected = false;
        try
        {
            await foreach (var response in _companionClient.SubscribeAsync(cancellationToken))
            {
                if (!connected)
                {
                    connected = true;
                    EmTransactionLog.Write("pipe_connected", "em", null);
                }
                await LogToFileAsync($"Received pipe response: {response.Notifications.Count} notifications, DeviceLockCommandId={response.DeviceLockCommand?.CommandId}, Error={response.Error}");
                await HandleResponseAsync(response, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            EmTransactionLog.Write("pipe_disconnected", "em", new Dictionary<string, object?>
            {
                ["reason"] = ex.GetType().Name + ": " + ex.Message
            });
            throw;
        }

        // Reached only when the subscription enumeration completes normally, so the reason is
        // "closed".
        EmTransactionLog.Write("pipe_disconnected", "em", new Dictionary<string, object?>
        {
            ["reason"] = "closed"
        });
        await LogToFileAsync("KeeperEmRuntime exited subscription loop.");
    }

    /// <summary>
    /// Order matters: the event first, then quota telemetry, notifications, guidance, the lock
    /// command and the process closes, each alert awaited before the next.
    /// </summary>
    public async Task HandleResponseAsync(CompanionPipeResponse response, CancellationToken cancellationToken)
    {
        ResponseReceived?.Invoke(response);
        LogQuotaStateTransitions(response.Statuses);

        foreach (var notification in response.Notifications)
        {
            await LogToFileAsync($"Showing notification alert: {notification.Kind} for {notification.AppName}");
            // Story telemetry: capture which alert kind fired and the
            // surrounding context so we can replay what the kid saw.
            EmTransactionLog.Write("mr_notification", "mr_alert", new Dictionary<string, object?>
            {
                ["notification_kind"] = notification.Kind,
                ["app_name"] = notification.AppName,
                ["tracking_key"] = notification.TrackingKey,
                ["executable_path"] = notification.ExecutablePath,
                ["remaining_seconds"] = notification.RemainingSeconds,
                ["message"] = notification.Message,
                ["request_id"] = notification.RequestId,
                ["created_at_utc"] = notification.CreatedAtUtc,
            });
            await _alertSink.ShowAsync(BuildNotificationAlert(notification), cancellationToken);
        }

        foreach (var guidance in response.GuidanceMessages)
        {
            await LogToFileAsync($"Showing parent guidance alert: {guidance.MessageId} {guidance.Title}");
            EmTransactionLog.Write("mr_parent_guidance", "mr_alert", new Dictionary<string, object?>
            {
                ["message_id"] = guidance.MessageId,
                ["category"] = guidance.Category,
                ["title"] = guidance.Title,
                ["body"] = guidance.Body,
                ["suggested_actions"] = guidance.SuggestedActions,
                ["urgent"] = guidance.Urgent,
            });
            await _alertSink.ShowGuidanceAsync(guidance, cancellationToken);
        }

        if (response.DeviceLockCommand is { } command)
        {
            await HandleDeviceLockCommandAsync(command, cancellationToken);
        }
        else
        {
            // A response without a lock command means any earlier lock was withdrawn. A cleared
            // event is written only if an alert had been shown, and both ids reset so a reissued
            // command alerts and locks again.
            if (!string.IsNullOrEmpty(_lastNotifiedDeviceLockCommandId))
            {
                EmTransactionLog.Write("mr_device_lock_cleared", "mr_alert", new Dictionary<string, object?>
                {
                    ["command_id"] = _lastNotifiedDeviceLockCommandId,
                });
            }
            _lastNotifiedDeviceLockCommandId = string.Empty;
            _lastExecutedDeviceLockCommandId = string.Empty;
        }

        foreach (var processClose in response.ProcessCloseCommands)
        {
            await HandleProcessCloseCommandAsync(processClose, cancellationToken);
        }
    }

    private async Task HandleProcessCloseCommandAsync(CompanionProcessCloseCommand command, CancellationToken cancellationToken)
    {
        // Commands with an empty id are never deduplicated and run on every snapshot. A non-empty
        // id is recorded before the close is tried, so a missing closer still counts it as
        // handled.
        if (!string.IsNullOrEmpty(command.CommandId) && !_handledProcessCloseCommandIds.Add(command.CommandId))
        {
            return;
        }

        EmTransactionLog.Write("mr_process_close_command", "mr_alert", new Dictionary<string, object?>
        {
            ["command_id"] = command.CommandId,
            ["process_id"] = command.ProcessId,
            ["tracking_key"] = command.TrackingKey,
            ["grace_seconds"] = command.GraceSeconds,
        });

        if (_windowCloser is null)
        {
            await LogToFileAsync($"Graceful close requested for pid {command.ProcessId} ({command.TrackingKey}) but no window closer is wired.");
            return;
        }

        var closed = await _windowCloser.CloseWindowsForProcessAsync(command.ProcessId, cancellationToken);
        await LogToFileAsync($"Graceful close for pid {command.ProcessId} ({command.TrackingKey}): posted WM_CLOSE to {closed} window(s).");
        EmTransactionLog.Write("graceful_close_posted", "em", new Dictionary<string, object?>
        {
            ["command_id"] = command.CommandId,
            ["process_id"] = command.ProcessId,
            ["tracking_key"] = command.TrackingKey,
            ["windows_closed"] = closed,
        });
    }

    /// <summary>
    /// Example for key "game": first "running" is logged with previous null. A later "running" or
    /// "Running" is skipped because the comparison ignores case. Then "warning" is logged with
    /// previous "running". Statuses with an empty key are ignored.
    /// </summary>
    private void LogQuotaStateTransitions(IEnumerable<CompanionQuotaStatus> statuses)
    {
        foreach (var status in statuses)
        {
            if (string.IsNullOrEmpty(status.TrackingKey))
            {
                continue;
            }

            _lastQuotaStates.TryGetValue(status.TrackingKey, out var previous);
            if (string.Equals(previous, status.State, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _lastQuotaStates[status.TrackingKey] = status.State;
            EmTransactionLog.Write("quota_state_changed", "mr_alert", new Dictionary<string, object?>
            {
                ["tracking_key"] = status.TrackingKey,
                ["display_name"] = status.DisplayName,
                ["state"] = status.State,
                ["previous_state"] = previous,
                ["remaining_seconds"] = status.RemainingSeconds,
                ["daily_limit_seconds"] = status.DailyLimitSeconds,
            });
        }
    }

    /// <summary>
    /// The alert shows once per new command id. The lock runs only when ShouldLockNow is set and
    /// that id has not already locked. So a warning whose id later arrives with ShouldLockNow set
    /// locks without a second alert.
    /// </summary>
    private async Task HandleDeviceLockCommandAsync(CompanionDeviceLockCommand command, CancellationToken cancellationToken)
    {
        if (!command.CommandId.Equals(_lastNotifiedDeviceLockCommandId, StringComparison.OrdinalIgnoreCase))
        {
            _lastNotifiedDeviceLockCommandId = command.CommandId;
            await LogToFileAsync($"Showing device lock alert: {command.CommandId}, ShouldLockNow={command.ShouldLockNow}, Remaining={command.RemainingSeconds}s");
            EmTransactionLog.Write("mr_device_lock_command", "mr_alert", new Dictionary<string, object?>
            {
                ["command_id"] = command.CommandId,
                ["should_lock_now"] = command.ShouldLockNow,
                ["remaining_seconds"] = command.RemainingSeconds,
                ["lock_at_utc"] = command.LockAtUtc,
                ["unlock_count"] = command.UnlockCount,
                ["tracking_key"] = command.TrackingKey,
                ["display_name"] = command.DisplayName,
                ["message"] = command.Message,
            });
            await _alertSink.ShowAsync(BuildDeviceLockAlert(command), cancellationToken);
        }

        if (!command.ShouldLockNow || command.CommandId.Equals(_lastExecutedDeviceLockCommandId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await LogToFileAsync($"Attempting device lock for {command.CommandId}");
        var result = await _deviceLocker.LockAsync(_options.UserSid, _options.SessionId, "device_lock_command", cancellationToken);
        // On failure the executed id is not updated, so every later snapshot with the same command
        // retries the lock and shows another failure alert.
        if (!result.Succeeded)
        {
            EmTransactionLog.Write("device_lock_failed", "em", new Dictionary<string, object?>
            {
                ["command_id"] = command.CommandId,
                ["message"] = result.Message,
            });
            await _alertSink.ShowAsync(new KeeperEmAlert(
                "device_lock_failed",
                "Device lock failed",
                result.Message,
                command),
                cancellationToken);
            return;
        }

        _lastExecutedDeviceLockCommandId = command.CommandId;
        EmTransactionLog.Write("device_lock_executed", "em", new Dictionary<string, object?>
        {
            ["command_id"] = command.CommandId,
        });
        // The acknowledgement is sent only after a successful lock, once per command id.
        await _companionClient.SendAsync(new CompanionPipeRequest
        {
            Command = "device_lock_ack",
            Action = "locked",
            CommandId = command.CommandId
        }, cancellationToken);
    }

    /// <summary>
    /// A non-blank command message replaces the default wording. The ask-for-more-time hint is
    /// still appended to any non-immediate warning.
    /// </summary>
    private static KeeperEmAlert BuildDeviceLockAlert(CompanionDeviceLockCommand command)
    {
        var title = command.ShouldLockNow ? "Device locking" : "Device time warning";
        var message = string.IsNullOrWhiteSpace(command.Message)
            ? command.ShouldLockNow
                ? "Device time is up. Locking now."
                : $"Device time is up. This device will lock in {FormatDuration(command.RemainingSeconds)}."
            : command.Message;
        if (!command.ShouldLockNow)
        {
            // Only the grace warning needs the escape-route tutorial; a lock
            // that is happening right now has nothing left to act on.
            message += " " + AskForMoreTimeHint;
        }

        return new KeeperEmAlert("device_lock", title, message, command);
    }

    /// <summary>
    /// A "warning" whose RemainingSeconds is null matches no specific case and falls through to the
    /// generic notification alert.
    /// </summary>
    public static KeeperEmAlert BuildNotificationAlert(CompanionNotification notification)
    {
        return notification.Kind switch
        {
            "warning" when notification.RemainingSeconds is { } remaining => new KeeperEmAlert(
            "warning",
            $"{notification.AppName} warning",
            $"{FormatDuration(remaining)} remaining today. {AskForMoreTimeHint}",
            Notification: notification),
            "blocked" => new KeeperEmAlert(
            "blocked",
            $"{notification.AppName} blocked",
            $"Time is up for today. {AskForMoreTimeHint}",
            Notification: notification),
            "path_blocked" => new KeeperEmAlert(
            "path_blocked",
            $"{notification.AppName} blocked",
            string.IsNullOrWhiteSpace(notification.ExecutablePath)
                ? "Blocked from an unapproved install location."
                : $"Blocked from {notification.ExecutablePath}.",
            Notification: notification),
            "child_execution_blocked" => new KeeperEmAlert(
            "child_execution_blocked",
            $"{notification.AppName} blocked",
            string.IsNullOrWhiteSpace(notification.Message)
                ? string.IsNullOrWhiteSpace(notification.ExecutablePath)
                    ? "Blocked by SolleTor app protection."
                    : $"Blocked from {notification.ExecutablePath}."
                : notification.Message,
            Notification: notification),
            // Decision alerts show the carried message as-is, or a default
            // when none was recorded.
            "time_request_approved" or "time_request_denied" => new KeeperEmAlert(
            notification.Kind,
            TimeRequestActivity.DecisionTitle(notification.Kind),
            string.IsNullOrWhiteSpace(notification.Message)
                ? TimeRequestActivity.DefaultDecisionMessage(notification.Kind)
                : notification.Message,
            Notification: notification),
            _ => new KeeperEmAlert("notification", "SolleTor notification", $"{notification.AppName}: {notification.Kind}", Notification: notification)
        };
    }

    /// <summary>
    /// Negative input clamps to zero. For example, 3725 gives "1h 02m" with the seconds dropped,
    /// 125 gives "02m 05s", and -4 gives "00m 00s".
    /// </summary>
    private static string FormatDuration(int totalSeconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}h {span.Minutes:D2}m"
            : $"{span.Minutes:D2}m {span.Seconds:D2}s";
    }

    /// <summary>
    /// One file per session id under C:\temp. Any write error is swallowed so logging can never
    /// interrupt alert handling, and the finally block always releases the semaphore.
    /// </summary>
    private async Task LogToFileAsync(string message)
    {
        await _logSemaphore.WaitAsync();
        try
        {
            var path = $@"C:\temp\em-{_options.SessionId}.log";
            var timestamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var line = $"[{timestamp}] {message}{Environment.NewLine}";
            await File.AppendAllTextAsync(path, line);
        }
        catch
        {
            // Ignore logging errors
        }
        finally
        {
            _logSemaphore.Release();
        }
    }
}

/// <summary>
/// UserSid and SessionId are passed to the device locker, and SessionId also names the log file.
/// </summary>
public sealed record KeeperEmRuntimeOptions(string UserSid, int SessionId, string ProcessName = "SolleTor.Keeper.EM");
