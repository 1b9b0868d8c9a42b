/*
 * Serves companion clients over a per-user pipe. SendAsync routes each one-shot command by its
 * case-insensitive name, and SubscribeAsync streams a fresh snapshot whenever the subscription hub
 * signals the caller's registration. Most paths end in BuildResponseAsync, which reloads policies,
 * queries quota status, may let the device-lock coordinator choose a lock command, and bundles all
 * per-user state into one CompanionPipeResponse. Foreground and guard-block reports are accepted
 * only from specific SYSTEM processes, and debug commands depend on a coordinator switch.
 * Screen-time requests are either relayed when remote sync is enabled or granted locally by
 * writing a daily override into the JSON policy store.
 */
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Caller identity always comes from CompanionClientContext. request.UserSid is read only as the
/// subject or target of foreground reports, guard blocks and approvals, so a client cannot act as
/// another user simply by filling that field elsewhere.
/// </summary>
public sealed class CompanionServiceEndpoint : ICompanionServiceEndpoint
{
    private readonly CompanionNotificationStore _notificationStore;
    private readonly CompanionProcessCloseStore _processCloseStore;
    private readonly CompanionGuidanceStore _guidanceStore;
    private readonly CompanionSubscriptionHub _subscriptionHub;
    private readonly JsonFilePolicyStore _policyStore;
    private readonly PolicyCoreHost _policyCoreHost;
    private readonly MonitorOrchestrator _monitorOrchestrator;
    private readonly PathPermissionRequestStore _pathPermissionRequestStore;
    private readonly UnknownAppCandidateStore _unknownAppCandidateStore;
    /// <summary>
    /// Optional. When null, approve and revoke fail with "Approval store is not available.",
    /// ApprovedApps is always empty, and unknown-app candidates are never pruned as approved.
    /// </summary>
    private readonly ApprovedAppStore? _approvedAppStore;
    private readonly DeviceLockCoordinator _deviceLockCoordinator;
    private readonly KeeperEMLauncher _keeperEMLauncher;
    private readonly ScreenTimeActivityTracker _screenTimeActivityTracker;
    private readonly IDeviceLocker _deviceLocker;
    private readonly IProcessEnforcer _processEnforcer;
    private readonly ISolleTorClock _clock;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly IProcessInspector _processInspector;
    private readonly ILogger<CompanionServiceEndpoint> _logger;
    /// <summary>
    /// Used only for guidance acknowledgements. It is independent of _remoteSyncEnabled, so a
    /// client may exist while sync is disabled; guidance acks are then still sent, but time
    /// requests are granted locally.
    /// </summary>
    private readonly RemoteSyncClient? _remoteSyncClient;
    /// <summary>
    /// Fixed at construction: true only when options were supplied and their Enabled flag is true,
    /// so null options mean local auto-grant.
    /// </summary>
    private readonly bool _remoteSyncEnabled;
    /// <summary>
    /// Relays screen-time requests to the remote side when _remoteSyncEnabled; it is built in the
    /// constructor when none is injected.
    /// </summary>
    private readonly CompanionTimeRequestRelay _timeRequestRelay;
    /// <summary>
    /// Monday-first day codes used to emit one schedule rule per weekday. The values must match
    /// what ToPolicyWeekday returns, or the demo's current-day comparison never matches and every
    /// day gets the full-day interval.
    /// </summary>
    private static readonly string[] PolicyWeekdays = ["mon", "tue", "wed", "thu", "fri", "sat", "sun"];

    /// <summary>
    /// Well-known SID of the Windows LocalSystem account, compared case-insensitively with the
    /// caller's SID. Both reporter checks require this SID together with the matching process name.
    /// </summary>
    private const string LocalSystemSid = "S-1-5-18";
    /// <summary>
    /// Only a caller with this process name, running under LocalSystemSid, may send
    /// foreground_changed reports (see TryResolveSensorForegroundSubject).
    /// </summary>
    private const string SensorProcessName = "SolleTor.Keeper.EM.Sensor";
    /// <summary>
    /// Process name that IsRsGuardCaller requires, together with LocalSystemSid, before a
    /// guard_block report is accepted.
    /// </summary>
    private const string RsGuardProcessName = "SolleTor.Keeper.RS";

    /// <summary>
    /// Everything after logger is optional. A missing guidance store or time-request relay is built
    /// here, while a missing approval store, sync options or sync client switch the related
    /// features off instead.
    /// </summary>
    public CompanionServiceEndpoint(
        CompanionNotificationStore notificationStore,
        CompanionProcessCloseStore processCloseStore,
        CompanionSubscriptionHub subscriptionHub,
        JsonFilePolicyStore policyStore,
        PolicyCoreHost policyCoreHost,
        MonitorOrchestrator monitorOrchestrator,
        PathPermissionRequestStore pathPermissionRequestStore,
        UnknownAppCandidateStore unknownAppCandidateStore,
        DeviceLockCoordinator deviceLockCoordinator,
        KeeperEMLauncher keeperEMLauncher,
        ScreenTimeActivityTracker screenTimeActivityTracker,
        IDeviceLocker deviceLocker,
        IProcessEnforcer processEnforcer,
        ISolleTorClock clock,
        MonitorDiagnostics diagnostics,
        IProcessInspector processInspector,
        ILogger<CompanionServiceEndpoint> logger,
        ApprovedAppStore? approvedAppStore = null,
        IOptions<RemoteSyncOptions>? remoteSyncOptions = null,
        RemoteSyncClient? remoteSyncClient = null,
        CompanionGuidanceStore? guidanceStore = null,
        CompanionTimeRequestRelay? timeRequestRelay = null,
        RequestAnswerWindow? answerWindow = null)
    {
        _approvedAppStore = approvedAppStore;
        // Null options or a disabled flag both yield false, which routes
        // HandleScreenTimeRequestAsync to the local grant path.
        _remoteSyncEnabled = remoteSyncOptions?.Value.Enabled == true;
        _remoteSyncClient = remoteSyncClient;
        // The fallback relay receives remoteSyncClient even when it is null, together with the
        // optional answer window.
        _timeRequestRelay = timeRequestRelay
            ?? new CompanionTimeRequestRelay(remoteSyncClient, diagnostics, answerWindow: answerWindow);
        _notificationStore = notificationStore;
        _processCloseStore = processCloseStore;
        // The fallback guidance store shares the subscription hub, so it uses the same hub that
        // wakes SubscribeAsync loops.
        _guidanceStore = guidanceStore ?? new CompanionGuidanceStore(subscriptionHub);
        _subscriptionHub = subscriptionHub;
        _policyStore = policyStore;
        _policyCoreHost = policyCoreHost;
        _monitorOrchestrator = monitorOrchestrator;
        _pathPermissionRequestStore = pathPermissionRequestStore;
        _unknownAppCandidateStore = unknownAppCandidateStore;
        _deviceLockCoordinator = deviceLockCoordinator;
        _keeperEMLauncher = keeperEMLauncher;
        _screenTimeActivityTracker = screenTimeActivityTracker;
        _deviceLocker = deviceLocker;
        _processEnforcer = processEnforcer;
        _clock = clock;
        _diagnostics = diagnostics;
        _processInspector = processInspector;
        _logger = logger;
    }

    /// <summary>
    /// Commands are checked in a fixed order and the first match wins. Because the guidance branch
    /// also fires for any request carrying a GuidanceResponse, a "poll" or "control" request with
    /// that payload is still handled by its own earlier branch. A command that matches nothing
    /// returns an Error response with no statuses.
    /// </summary>
    public async Task<CompanionPipeResponse> SendAsync(CompanionClientContext context, CompanionPipeRequest request, CancellationToken cancellationToken)
    {
        // Subscriptions are served only by SubscribeAsync on a long-lived connection, so a
        // one-shot send of "subscribe" is refused.
        if (string.Equals(request.Command, "subscribe", StringComparison.OrdinalIgnoreCase))
        {
            return new CompanionPipeResponse
            {
                Error = "Subscribe requires a persistent companion connection."
            };
        }

        // A poll is a plain snapshot with no control result, and it includes normal device-lock
        // evaluation.
        if (string.Equals(request.Command, "poll", StringComparison.OrdinalIgnoreCase))
        {
            return await BuildResponseAsync(context.UserSid, null, cancellationToken);
        }

        // The RS guard reports child-process blocks so the child can be notified.
        if (string.Equals(request.Command, GuardBlockCommand, StringComparison.OrdinalIgnoreCase))
        {
            return await HandleGuardBlockAsync(context, request, cancellationToken);
        }

        // Both debug commands share one gate on _deviceLockCoordinator.DebugCommandsEnabled. A
        // refusal is still logged with the caller and the requested action before the Error
        // response is returned.
        var isDeviceLockDebug = string.Equals(request.Command, "device_lock_debug", StringComparison.OrdinalIgnoreCase);
        if (isDeviceLockDebug || string.Equals(request.Command, "notify_debug", StringComparison.OrdinalIgnoreCase))
        {
            if (!_deviceLockCoordinator.DebugCommandsEnabled)
            {
                await _diagnostics.WriteAsync("companion_debug_command_rejected", new { context.UserSid, context.SessionId, context.ProcessName, Command = request.Command, request.Action }, cancellationToken);
                return new CompanionPipeResponse
                {
                    Error = "Debug commands are disabled."
                };
            }

            return isDeviceLockDebug
                ? await HandleDeviceLockDebugAsync(context, request, cancellationToken)
                : await HandleNotifyDebugAsync(context, request, cancellationToken);
        }

        // AcknowledgeLock returns the matched command or null. Evaluation is skipped and no
        // override is passed, so the ack response carries no DeviceLockCommand at all.
        if (string.Equals(request.Command, "device_lock_ack", StringComparison.OrdinalIgnoreCase))
        {
            var command = _deviceLockCoordinator.AcknowledgeLock(context.UserSid, request.CommandId, _clock.UtcNow);
            var result = BuildDeviceLockAckResult(request, command);
            // Ack responses skip device-lock evaluation, so they never contain a new lock command.
            return await BuildResponseAsync(context.UserSid, result, cancellationToken,
                skipDeviceLockEvaluation: true);
        }

        // Both command names reach the same handler, which always reports Action
        // "request_screen_time".
        if (string.Equals(request.Command, "request_screen_time", StringComparison.OrdinalIgnoreCase)
            || string.Equals(request.Command, "request_more_time", StringComparison.OrdinalIgnoreCase))
        {
            return await HandleScreenTimeRequestAsync(context, request, cancellationToken);
        }

        // Foreground changes are attributed to the child named in request.UserSid, never to the
        // caller, so the reporter must first pass the SYSTEM-sensor check.
        if (string.Equals(request.Command, "foreground_changed", StringComparison.OrdinalIgnoreCase))
        {
            // On refusal, an activity_probe diagnostic records both the claimed subject and the
            // real caller, and the response reports Succeeded false rather than an Error.
            if (!TryResolveSensorForegroundSubject(context, request, out var foregroundSubjectSid))
            {
                await _diagnostics.WriteAsync("activity_probe", new
                {
                    requestType = "foreground_sensor",
                    subjectSid = request.UserSid,
                    foregroundProcessId = request.ForegroundProcessId,
                    callerProcessId = context.ProcessId,
                    callerProcessName = context.ProcessName,
                    callerSid = context.UserSid,
                    outcome = "rejected_untrusted_reporter"
                }, cancellationToken);

                return new CompanionPipeResponse
                {
                    GeneratedAtUtc = _clock.UtcNow,
                    ControlResult = new CompanionControlResult
                    {
                        Action = "foreground_changed",
                        Succeeded = false,
                        Message = "Foreground report accepted only from the SYSTEM activity sensor."
                    }
                };
            }

            // Negative idle values are clamped: IdleSeconds -5 becomes TimeSpan.Zero and 90
            // becomes 90 seconds. A missing value stays null so the orchestrator can tell "no idle
            // data" apart from "idle for zero seconds".
            var idleFor = request.IdleSeconds is { } secs
                ? TimeSpan.FromSeconds(Math.Max(0, secs))
                : (TimeSpan?)null;
            // The resolved child SID from the sensor check is passed as the subject; the SYSTEM
            // caller's own SID is not used.
            var foregroundResult = await _monitorOrchestrator.HandleCompanionForegroundChangedAsync(
                foregroundSubjectSid,
                request.ForegroundProcessId,
                request.WindowStates,
                idleFor,
                _clock.UtcNow,
                cancellationToken);

            // Accepted and Message come straight from the orchestrator's result; this branch never
            // builds a full status snapshot.
            return new CompanionPipeResponse
            {
                GeneratedAtUtc = _clock.UtcNow,
                ControlResult = new CompanionControlResult
                {
                    Action = "foreground_changed",
                    Succeeded = foregroundResult.Accepted,
                    Message = foregroundResult.Message
                }
            };
        }

        // A null or empty visit list skips the orchestrator entirely and returns an empty verdict
        // list. A list with at least one entry is judged for context.UserSid.
        if (string.Equals(request.Command, "web_visit", StringComparison.OrdinalIgnoreCase))
        {
            var verdicts = request.WebVisits is { Count: > 0 }
                ? await _monitorOrchestrator.HandleWebVisitsAsync(context.UserSid, request.WebVisits, _clock.UtcNow, cancellationToken)
                : new List<CompanionWebVerdict>();

            return new CompanionPipeResponse
            {
                GeneratedAtUtc = _clock.UtcNow,
                WebVerdicts = verdicts
            };
        }

        // Unlike web_visit, this always calls the orchestrator, substituting an empty list for a
        // null WebVisits.
        if (string.Equals(request.Command, "web_activity", StringComparison.OrdinalIgnoreCase))
        {
            var verdicts = await _monitorOrchestrator.HandleWebActivityAsync(
                context.UserSid,
                request.WebVisits ?? [],
                _clock.UtcNow,
                cancellationToken);

            return new CompanionPipeResponse
            {
                GeneratedAtUtc = _clock.UtcNow,
                WebVerdicts = verdicts
            };
        }

        // A missing liveness payload is ignored without error; the reply is always a bare
        // timestamped response.
        if (string.Equals(request.Command, "web_guard_liveness", StringComparison.OrdinalIgnoreCase))
        {
            if (request.WebGuardLiveness is not null)
            {
                await _monitorOrchestrator.HandleWebGuardLivenessAsync(
                    context.UserSid,
                    request.WebGuardLiveness,
                    _clock.UtcNow,
                    cancellationToken);
            }

            return new CompanionPipeResponse
            {
                GeneratedAtUtc = _clock.UtcNow
            };
        }

        // Web verdict outcome reported back to the service.
        if (string.Equals(request.Command, "web_verdict_result", StringComparison.OrdinalIgnoreCase))
        {
            // A null WebVerdictResult is silently skipped, and the reply is the same bare
            // timestamped response either way.
            if (request.WebVerdictResult is not null)
            {
                await _monitorOrchestrator.HandleWebVerdictResultAsync(
                    context.UserSid,
                    request.WebVerdictResult,
                    _clock.UtcNow,
                    cancellationToken);
            }

            return new CompanionPipeResponse
            {
                GeneratedAtUtc = _clock.UtcNow
            };
        }

        // Also taken for any unmatched command that carries a GuidanceResponse. With only the
        // command name, an empty response object is used, so MessageId is unset.
        if (string.Equals(request.Command, "guidance_response", StringComparison.OrdinalIgnoreCase)
            || request.GuidanceResponse is not null)
        {
            var guidanceResponse = request.GuidanceResponse ?? new CompanionGuidanceResponse();
            // The message is removed locally before any remote call, so it disappears from later
            // snapshots even if the remote acknowledgement throws.
            _guidanceStore.Remove(context.UserSid, guidanceResponse.MessageId);

            // A remote acknowledgement needs both a sync client and a non-blank MessageId. The
            // diagnostic below is written in every case, and the reply always reports success.
            if (_remoteSyncClient is not null && !string.IsNullOrWhiteSpace(guidanceResponse.MessageId))
            {
                await _remoteSyncClient.AcknowledgeGuidanceAsync(guidanceResponse.MessageId, guidanceResponse.Action, guidanceResponse.SelectedResponse, cancellationToken);
            }

            await _diagnostics.WriteAsync("companion_guidance_response", new
            {
                context.UserSid,
                guidanceResponse.MessageId,
                guidanceResponse.Action,
                guidanceResponse.SelectedResponse
            }, cancellationToken);

            return new CompanionPipeResponse
            {
                GeneratedAtUtc = _clock.UtcNow,
                ControlResult = new CompanionControlResult
                {
                    Action = "guidance_response",
                    Succeeded = true,
                    Message = "Guidance response processed."
                }
            };
        }

        if (string.Equals(request.Command, "approve_app", StringComparison.OrdinalIgnoreCase)
            || string.Equals(request.Command, "revoke_app", StringComparison.OrdinalIgnoreCase))
        {
            // ExecuteApprovalAsync returns the SID to report on: the target user on success, or
            // the caller when the caller is a monitored child.
            var (targetUserSid, result) = await ExecuteApprovalAsync(context, request, cancellationToken);

            // The snapshot is built for targetUserSid, which may be a different user from the
            // caller, so the response reflects the target's quota and approval lists.
            return await BuildResponseAsync(targetUserSid, result, cancellationToken);
        }

        if (string.Equals(request.Command, "control", StringComparison.OrdinalIgnoreCase))
        {
            // The control result is computed first and then embedded in a full snapshot for the
            // caller, with normal device-lock evaluation.
            var result = await ExecuteControlAsync(context, request, cancellationToken);

            return await BuildResponseAsync(context.UserSid, result, cancellationToken);
        }

        return new CompanionPipeResponse
        {
            Error = $"Unsupported command."
        };
    }

    /// <summary>True when the caller is the RS process running as SYSTEM; guard_block informs the child.</summary>
    public static bool IsRsGuardCaller(CompanionClientContext context) =>
        context.UserSid.Equals(LocalSystemSid, StringComparison.OrdinalIgnoreCase)
        && context.ProcessName.Equals(RsGuardProcessName, StringComparison.OrdinalIgnoreCase);

    // Block outcome reported by the RS guard. The service only enqueues a child notification; a repeated
    // report may be suppressed as a cooldown. Fails closed: only the RS guard may trigger it.
    public const string GuardBlockCommand = "guard_block";

    /// <summary>
    /// Keeps in-memory cooldown state for guard-block notices across requests. TryCreate returns a
    /// notification to enqueue, or null while a repeat is suppressed. The state lives only as long
    /// as this endpoint instance.
    /// </summary>
    private readonly RsGuardBlockNotices _guardBlockNotices = new();

    /// <summary>
    /// Decides in order: untrusted caller, then a missing child SID, then notify or cooldown. For
    /// example, a trusted guard reporting the same child twice in quick succession gets "notified"
    /// and then possibly "cooldown". Both of those outcomes succeed; only the two rejections
    /// produce an Error.
    /// </summary>
    private async Task<CompanionPipeResponse> HandleGuardBlockAsync(CompanionClientContext context, CompanionPipeRequest request, CancellationToken cancellationToken)
    {
        string? failure = null;
        string decision;
        if (!IsRsGuardCaller(context))
        {
            decision = "rejected_untrusted_reporter";
            failure = "guard_block is accepted only from the RS guard.";
        }
        else if (string.IsNullOrWhiteSpace(request.UserSid))
        {
            decision = "rejected_no_child";
            failure = "guard_block needs the child's user_sid.";
        }
        else if (_guardBlockNotices.TryCreate(request, _clock.UtcNow) is { } notification)
        {
            _notificationStore.Enqueue(notification);
            decision = "notified";
        }
        else
        {
            decision = "cooldown";
        }

        // Written for every outcome, including rejections. Only whether a message was present is
        // logged, not its text. request.Action carries the app label and request.AppName the
        // executable name.
        await _diagnostics.WriteAsync("guard_block_received", new
        {
            child_sid = request.UserSid,
            app = request.Action,
            exe = request.AppName,
            exe_path = request.ExecutablePath,
            has_message = !string.IsNullOrWhiteSpace(request.Message),
            callerSid = context.UserSid,
            callerProcessId = context.ProcessId,
            callerProcessName = context.ProcessName,
            decision
        }, cancellationToken);

        // On success, the decision string ("notified" or "cooldown") is returned as the control
        // result's Message, so callers can tell suppression apart from delivery.
        return failure is null
            ? new CompanionPipeResponse
            {
                GeneratedAtUtc = _clock.UtcNow,
                ControlResult = new CompanionControlResult
                {
                    Action = GuardBlockCommand,
                    Succeeded = true,
                    Message = decision
                }
            }
            : new CompanionPipeResponse
            {
                GeneratedAtUtc = _clock.UtcNow,
                Error = failure
            };
    }

    /// <summary>
    /// Only SYSTEM + <c>SolleTor.Keeper.EM.Sensor</c> may report foreground changes; the subject child SID is
    /// taken from <see cref="CompanionPipeRequest.UserSid"/>.
    /// </summary>
    private static bool TryResolveSensorForegroundSubject(
        CompanionClientContext context,
        CompanionPipeRequest request,
        out string subjectSid)
    {
        // Assigned first so the out parameter holds an empty string on every false return.
        subjectSid = string.Empty;

        // Both the SYSTEM SID and the sensor process name must match, case-insensitively. Either
        // one alone is rejected.
        var isTrustedSensor = context.UserSid.Equals(LocalSystemSid, StringComparison.OrdinalIgnoreCase)
            && context.ProcessName.Equals(SensorProcessName, StringComparison.OrdinalIgnoreCase);
        if (!isTrustedSensor)
        {
            return false;
        }

        // A trusted sensor must still name the child. A blank UserSid is rejected, so reports are
        // never attributed to the SYSTEM account itself.
        if (string.IsNullOrWhiteSpace(request.UserSid))
        {
            return false;
        }

        subjectSid = request.UserSid;
        return true;
    }

    /// <summary>
    /// Builds one notification from request fields and queues it for the caller. Example: Action "
    /// Critical " with no TrackingKey produces kind "critical", key "screen:device" and the name
    /// "Screen Time (This Device)". It reports success even when the launch step failed.
    /// </summary>
    private async Task<CompanionPipeResponse> HandleNotifyDebugAsync(CompanionClientContext context, CompanionPipeRequest request, CancellationToken cancellationToken)
    {
        var kind = string.IsNullOrWhiteSpace(request.Action) ? "warning" : request.Action.Trim().ToLowerInvariant();
        var trackingKey = string.IsNullOrWhiteSpace(request.TrackingKey) ? "screen:device" : request.TrackingKey.Trim();
        var appName = ResolveDebugNotificationAppName(trackingKey);
        // The launcher is asked to run for the caller's session before the notification is queued.
        // Its result is only logged and never blocks the enqueue.
        var launchResult = await _keeperEMLauncher.EnsureRunningAsync(context.UserSid, context.SessionId, $"notify_debug:{kind}", cancellationToken);

        var notification = new CompanionNotification
        {
            UserSid = context.UserSid,
            Kind = kind,
            AppName = appName,
            TrackingKey = trackingKey,
            ExecutablePath = request.ExecutablePath ?? string.Empty,
            RemainingSeconds = request.RemainingSeconds,
            CreatedAtUtc = _clock.UtcNow
        };

        // The notification is delivered in the caller's next snapshot, because BuildResponseAsync
        // collects queued notifications per user.
        _notificationStore.Enqueue(notification);

        await _diagnostics.WriteAsync("notify_debug", new
        {
            context.UserSid,
            context.SessionId,
            Kind = kind,
            TrackingKey = trackingKey,
            AppName = appName,
            request.RemainingSeconds,
            notification.ExecutablePath,
            LaunchSucceeded = launchResult?.Succeeded,
            LaunchMessage = launchResult?.Message
        }, cancellationToken);

        return new CompanionPipeResponse
        {
            GeneratedAtUtc = _clock.UtcNow,
            ControlResult = new CompanionControlResult
            {
                Action = "notify_debug",
                TrackingKey = trackingKey,
                DisplayName = appName,
                Succeeded = true,
                Message = $"Pushed '{kind}' notification to companion subscribers for {context.UserSid}."
            }
        };
    }

    /// <summary>
    /// Maps the device key to a friendly label, a blank key to a fixed product label, and any other
    /// key to itself. The key comparison ignores case.
    /// </summary>
    private static string ResolveDebugNotificationAppName(string trackingKey) =>
        string.Equals(trackingKey, "screen:device", StringComparison.OrdinalIgnoreCase)
            ? "Screen Time (This Device)"
            : string.IsNullOrWhiteSpace(trackingKey)
                ? "SolleTor"
                : trackingKey;

    /// <summary>
    /// Streams snapshots for the caller until cancelled. One snapshot is sent right away, and each
    /// later one follows a signal on the hub registration, so the client always starts with current
    /// state.
    /// </summary>
    public async IAsyncEnumerable<CompanionPipeResponse> SubscribeAsync(
        CompanionClientContext context,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Registered before the first snapshot, so the hub knows this session while the initial
        // response is being built. The finally block undoes this registration however the stream
        // ends.
        var registration = _subscriptionHub.Register(context.UserSid, context.SessionId);

        await _diagnostics.WriteAsync("companion_pipe_subscription_started", new
        {
            context.UserSid,
            context.ProcessId,
            context.ProcessName,
            context.SessionId
        }, cancellationToken);

        try
        {
            yield return await BuildResponseAsync(context.UserSid, null, cancellationToken);

            // Each wake-up produces a full BuildResponseAsync snapshot, including dequeued
            // notifications and device-lock evaluation. The wait itself has no timeout, so only
            // hub signals or cancellation advance the loop.
            while (!cancellationToken.IsCancellationRequested)
            {
                await registration.WaitAsync(Timeout.InfiniteTimeSpan, cancellationToken);
                yield return await BuildResponseAsync(context.UserSid, null, cancellationToken);
            }
        }
        finally
        {
            // Runs when the enumerator is disposed or throws. The end diagnostic uses
            // CancellationToken.None because the subscriber's token may already be cancelled by
            // then.
            _subscriptionHub.Unregister(registration);
            await _diagnostics.WriteAsync("companion_pipe_subscription_ended", new
            {
                context.UserSid,
                context.ProcessId,
                context.ProcessName,
                context.SessionId
            }, CancellationToken.None);
        }
    }

    /// <summary>
    /// "debug_lock_now" locks the workstation directly. "debug_warning" and "debug_schedule_window"
    /// have their own handlers. Any other action goes to the coordinator's debug command, and
    /// unknown actions come back as Succeeded false from BuildDeviceLockDebugResult.
    /// </summary>
    private async Task<CompanionPipeResponse> HandleDeviceLockDebugAsync(CompanionClientContext context, CompanionPipeRequest request, CancellationToken cancellationToken)
    {
        if (string.Equals(request.Action, "debug_lock_now", StringComparison.OrdinalIgnoreCase))
        {
            // Debug state for the caller is cleared before locking, so a pending demo countdown
            // does not compete with the immediate lock.
            _deviceLockCoordinator.ClearDebugStateForUser(context.UserSid);
            var lockResult = await _deviceLocker.LockAsync(
                context.UserSid,
                context.SessionId,
                request.Action,
                cancellationToken);
            // Success and message mirror the locker's result, with a fixed success text replacing
            // the locker's message on success.
            var immediateResult = BuildImmediateDeviceLockDebugResult(request, lockResult);
            await _diagnostics.WriteAsync("device_lock_debug_result", new
            {
                context.UserSid,
                context.ProcessId,
                context.ProcessName,
                context.SessionId,
                request.Action,
                request.RemainingSeconds,
                request.UnlockCount,
                HasCommand = false,
                UsedMutationBypass = true,
                LaunchSucceeded = lockResult.Succeeded,
                LaunchMessage = lockResult.Message,
                StateReset = false,
                immediateResult.Succeeded,
                immediateResult.Message
            }, cancellationToken);

            // Evaluation is skipped, so this response carries no device-lock command; the lock has
            // already been requested directly.
            return await BuildResponseAsync(context.UserSid, immediateResult, cancellationToken, skipDeviceLockEvaluation: true);
        }

        if (string.Equals(request.Action, "debug_warning", StringComparison.OrdinalIgnoreCase))
        {
            return await HandleDeviceLockDebugWarningAsync(context, request, cancellationToken);
        }

        if (string.Equals(request.Action, "debug_schedule_window", StringComparison.OrdinalIgnoreCase))
        {
            return await HandleDeviceLockScheduleWindowDemoAsync(context, request, cancellationToken);
        }

        // The coordinator decides whether the action yields a command. For example, "debug_reset"
        // can return null, while "debug_warning" and "debug_unlock_next" return a command that the
        // result message formats.
        var nowUtc = _clock.UtcNow;
        var deviceLockCommand = await _deviceLockCoordinator.ExecuteDebugCommandAsync(
            context.UserSid,
            request.Action,
            request.RemainingSeconds,
            request.UnlockCount,
            nowUtc,
            cancellationToken);
        // Keeper EM is launched only when the debug action produced a lock command.
        KeeperEMLaunchResult? launchResult = deviceLockCommand is null
            ? null
            : await _keeperEMLauncher.EnsureRunningAsync(
                context.UserSid,
                context.SessionId,
                request.Action,
                cancellationToken);
        var result = BuildDeviceLockDebugResult(request, deviceLockCommand, launchResult);
        await _diagnostics.WriteAsync("device_lock_debug_result", new
        {
            context.UserSid,
            context.ProcessId,
            context.ProcessName,
            context.SessionId,
            request.Action,
            request.RemainingSeconds,
            request.UnlockCount,
            HasCommand = deviceLockCommand is not null,
            deviceLockCommand?.CommandId,
            CommandRemaining = deviceLockCommand?.RemainingSeconds,
            deviceLockCommand?.ShouldLockNow,
            LaunchAttempted = launchResult is not null,
            LaunchSucceeded = launchResult?.Succeeded,
            launchResult?.Started,
            launchResult?.AlreadyRunning,
            launchResult?.ExecutablePath,
            LaunchMessage = launchResult?.Message,
            result.Succeeded,
            result.Message
        }, cancellationToken);

        // The fresh debug command is passed as the override and evaluation is skipped, so the
        // response carries exactly the command this action produced, or none.
        return await BuildResponseAsync(context.UserSid, result, cancellationToken,
            deviceLockCommand, skipDeviceLockEvaluation: true);
    }

    // Demo-only: build a countdown whose warning resolves after the configured threshold window.
    private async Task<CompanionPipeResponse> HandleDeviceLockDebugWarningAsync(CompanionClientContext context, CompanionPipeRequest request, CancellationToken cancellationToken)
    {
        // Simulates a warning by rewriting today's device usage so that normal quota checks fire
        // the warning. If no usable device limit exists, it falls back to the coordinator's debug
        // command. The caller's own device target is tried first, then a bound child's.
        var nowUtc = _clock.UtcNow;
        // The loaded set is needed later for EnsureTrackedAsync and for the policy and binding
        // counts in the diagnostic.
        var loaded = await _policyCoreHost.LoadPoliciesAsync("device_lock_debug", cancellationToken);
        var statusSnapshot = await _policyCoreHost.QueryStatusAsync(context.UserSid, nowUtc, false, cancellationToken);
        var deviceTarget = statusSnapshot.Targets.FirstOrDefault(static target =>
            string.Equals(target.TargetKind, "screen_time", StringComparison.OrdinalIgnoreCase)
    && string.Equals(target.TrackingKey, "screen:device", StringComparison.OrdinalIgnoreCase));
        _logger.LogInformation("Received demo trigger for action {Action} with {RemainingSeconds}s remaining.",
            request.Action,
            request.RemainingSeconds);

        // Sets how many seconds before the limit the warning should fall. RemainingSeconds null
        // gives 60, 0 or negative gives 1, and 300 gives 300.
        var configuredWarningOffsetSeconds = Math.Max(1, request.RemainingSeconds ?? 60);

        string? simulationSubjectSid = context.UserSid;
        PolicyCoreStatusTarget? effectiveDeviceTarget = deviceTarget;
        var retargetedChildSimulation = false;
        // Retargeting happens only when the caller has no device target or a non-positive limit. A
        // found child replaces both the subject SID and the target used below.
        if (deviceTarget is null || deviceTarget.DailyLimitSeconds <= 0)
        {
            var childTarget = await TryResolveChildDeviceTargetAsync(loaded, context.UserSid, nowUtc, cancellationToken);
            if (childTarget is { } resolved)
            {
                simulationSubjectSid = resolved.SubjectSid;
                effectiveDeviceTarget = resolved.Target;
                retargetedChildSimulation = true;
                _logger.LogInformation(
                    "Device-lock Warn: caller {CallerSid} has no device limit; retargeting simulation to child {ChildSid}.",
                    context.UserSid,
                    simulationSubjectSid);
            }
        }

        var targetUsageSeconds = 0;
        var targetSet = false;
        string? targetSkipReason = null;
        CompanionDeviceLockCommand? command = null;
        KeeperEMLaunchResult? launchResult = null;

        // This test re-checks the effective target, so a caller with a zero limit and no child
        // falls through to the fallback.
        if (effectiveDeviceTarget is not null && effectiveDeviceTarget.DailyLimitSeconds > 0)
        {
            // Usage is set to limit minus offset, floored at 0. For example, limit 3600 and offset
            // 60 give 3540 seconds used with 60 left; offset 5000 against limit 3600 gives 0.
            targetUsageSeconds = Math.Max(0, effectiveDeviceTarget.DailyLimitSeconds - configuredWarningOffsetSeconds);
            _logger.LogInformation(
                "Manipulating device usage time to limit - warn time: limit {Limit}s, warn time {WarnTime}s, target usage {TargetUsage}s.",
                effectiveDeviceTarget.DailyLimitSeconds,
                configuredWarningOffsetSeconds,
                targetUsageSeconds);

            // The whole usage snapshot is read, edited in place and written back. The bucket is
            // matched on device key, subject and the coordinator's usage date, all ignoring case.
            var snapshot = await _policyCoreHost.GetSnapshotAsync(cancellationToken);
            var usageDate = _deviceLockCoordinator.GetUsageDate(nowUtc);
            var bucket = snapshot.UsageBuckets.FirstOrDefault(b =>
                string.Equals(b.TrackingKey, "screen:device", StringComparison.OrdinalIgnoreCase)
                && string.Equals(b.SubjectPlatformId, simulationSubjectSid, StringComparison.OrdinalIgnoreCase)
                && string.Equals(b.UsageDate, usageDate, StringComparison.OrdinalIgnoreCase));

            // A missing bucket is created and appended, so the write-back always contains today's
            // device bucket for the subject.
            if (bucket is null)
            {
                bucket = new PolicyCoreSnapshotUsageBucket
                {
                    SubjectPlatformId = simulationSubjectSid,
                    TrackingKey = "screen:device",
                    UsageDate = usageDate,
                    Usage = new PolicyCoreUsageTimeBreakdown()
                };
                snapshot.UsageBuckets.Add(bucket);
            }

            // Only foreground time is set to the target. Background and idle time are zeroed so
            // the billable total equals the chosen value.
            bucket.Usage.ForegroundSeconds = targetUsageSeconds;
            bucket.Usage.BackgroundSeconds = 0;
            bucket.Usage.IdleSeconds = 0;
            await _policyCoreHost.ReplaceSnapshotAsync(snapshot, cancellationToken);
            // When retargeted to a child, process id 0 and an empty name are passed, so the
            // caller's own process is not attributed to the child; otherwise the caller's process
            // is tracked.
            await _screenTimeActivityTracker.EnsureTrackedAsync(
                loaded,
                simulationSubjectSid!,
                retargetedChildSimulation ? 0 : context.ProcessId,
                retargetedChildSimulation ? string.Empty : context.ProcessName,
                nowUtc,
                nowUtc,
                "device_lock_debug",
                true,
                cancellationToken);

            targetSet = true;
        }
        else
        {
            // Explains the fallback in the diagnostic and the result message: no caller device
            // target at all, or one whose limit is not positive with no usable child.
            targetSkipReason = deviceTarget is null
                ? "missing_device_screen_time_target"
                : "invalid_device_daily_limit";
        }

        // Fallback path: the coordinator builds a lock command directly, and the external launcher
        // runs only when a command was produced.
        if (!targetSet)
        {
            command = await _deviceLockCoordinator.ExecuteDebugCommandAsync(
                context.UserSid,
                request.Action,
                request.RemainingSeconds,
                request.UnlockCount,
                nowUtc,
                cancellationToken);
            launchResult = command is null
                ? null
                : await _keeperEMLauncher.EnsureRunningAsync(context.UserSid, context.SessionId, request.Action, cancellationToken);
        }

        // On the snapshot path the message reports the values set. For example, with usage 3540
        // and limit 3600 it reads "59m 00s" for the current "60m 00s" device limit and a "1m 00s"
        // warning.
        var result = targetSet
            ? new CompanionControlResult
            {
                TrackingKey = "screen:device",
                DisplayName = "Device lock demo",
                Action = request.Action,
                Succeeded = true,
                Message = $"Set current device usage to {FormatDuration(targetUsageSeconds)} for the current {FormatDuration(effectiveDeviceTarget!.DailyLimitSeconds)} device limit. Normal quota checks will handle the {FormatDuration(configuredWarningOffsetSeconds)} warning."
            }
            : BuildDeviceLockDebugResult(request, command, launchResult);

        // The message note is added only when the fallback succeeded for a "debug_warning" action,
        // telling the user that threshold popups come from the quota path and not from the
        // fallback.
        if (!targetSet && string.Equals(request.Action, "debug_warning", StringComparison.OrdinalIgnoreCase) && result.Succeeded)
        {
            result.Message = $"Quota warning simulation skipped ({targetSkipReason}); using device-lock fallback instead. {result.Message} Threshold notification popups will not be generated by this fallback.";
        }

        // Records which mode ran, the subject actually used, whether the request was retargeted,
        // and the full status target list, so a failed simulation can be traced from logs alone.
        await _diagnostics.WriteAsync("device_lock_debug_result", new
        {
            context.UserSid,
            context.ProcessId,
            context.ProcessName,
            context.SessionId,
            request.Action,
            request.RemainingSeconds,
            request.UnlockCount,
            HasCommand = command is not null,
            CommandId = command?.CommandId,
            CommandRemaining = command?.RemainingSeconds,
            ShouldLockNow = command?.ShouldLockNow,
            TargetSet = targetSet,
            Mode = targetSet ? "quota_usage_snapshot" : "fallback_device_lock",
            Reason = targetSet ? string.Empty : targetSkipReason ?? string.Empty,
            SimulationSubjectSid = simulationSubjectSid,
            RetargetedChildSimulation = retargetedChildSimulation,
            FallbackCommandQueued = !targetSet && command is not null,
            PolicyCount = loaded.Document.ChildPolicies.Count,
            BindingCount = loaded.Document.ChildBindings.Count,
            CacheHasCaller = loaded.Snapshot.TryGetScreenTimePolicy(context.UserSid, out _),
            StatusTargetCount = statusSnapshot.Targets.Count,
            StatusTargets = statusSnapshot.Targets.Select(target => new
            {
                target.TargetKind,
                target.TrackingKey,
                target.DisplayName,
                target.DailyLimitSeconds,
                target.State,
                target.ReasonCode
            }).ToArray(),
            TargetLimitSeconds = effectiveDeviceTarget?.DailyLimitSeconds,
            TargetUsageSeconds = targetUsageSeconds,
            TargetRemainingSeconds = effectiveDeviceTarget is not null ? effectiveDeviceTarget.DailyLimitSeconds - targetUsageSeconds : (int?)null,
            LaunchAttempted = launchResult is not null,
            LaunchSucceeded = launchResult?.Succeeded,
            LaunchStarted = launchResult?.Started,
            LaunchAlreadyRunning = launchResult?.AlreadyRunning,
            LaunchExecutablePath = launchResult?.ExecutablePath,
            LaunchMessage = launchResult?.Message,
            result.Succeeded,
            result.Message
        }, cancellationToken);

        // Evaluation runs normally on the snapshot path, so the rewritten usage can produce the
        // warning in this same response. A fallback command is forwarded unchanged, with
        // evaluation skipped.
        return await BuildResponseAsync(
            context.UserSid,
            result,
            cancellationToken,
            deviceLockCommandOverride: command,
            skipDeviceLockEvaluation: command is not null);
    }

    // Demo-only: restrict the caller's device schedule today to a short allowed window starting now.
    private async Task<CompanionPipeResponse> HandleDeviceLockScheduleWindowDemoAsync(
        CompanionClientContext context,
        CompanionPipeRequest request,
        CancellationToken cancellationToken)
    {
        // Replaces the caller's device schedule so that today allows only a short window starting
        // now. All other days allow the whole day, and every day keeps a 480-minute total limit.
        var nowUtc = _clock.UtcNow;
        // WindowSeconds takes precedence over RemainingSeconds, and 1200 is the default when both
        // are missing.
        var requestedWindowSeconds = request.WindowSeconds ?? request.RemainingSeconds ?? 1200;
        // The window is clamped to 5 minutes through 8 hours: 100 becomes 300, and 40000 becomes
        // 28800.
        var windowSeconds = Math.Clamp(requestedWindowSeconds, 300, 28800);
        // Local start 14:37:42 rounds down to 14:37:00; adding 1200 s gives 14:57:00 exactly,
        // which RoundUpToMinute keeps. Any partial minute at the end rounds up instead.
        var localStart = RoundDownToMinute(nowUtc.ToLocalTime());
        var localEnd = RoundUpToMinute(localStart.AddSeconds(windowSeconds));
        var action = request.Action.Trim().ToLowerInvariant();

        // A window reaching midnight is refused. For example, starting at 23:50 with 1200 s ends
        // at 00:10 on the next date. This rejection is built before any policy is written.
        if (localEnd.Date != localStart.Date || localEnd <= localStart)
        {
            var rejected = new CompanionControlResult
            {
                TrackingKey = "screen:device",
                DisplayName = "Device lock demo",
                Action = action,
                Succeeded = false,
                Message = "Schedule-window demo cannot cross midnight. Try a shorter window from the current local time."
            };
            return await BuildResponseAsync(context.UserSid, rejected, cancellationToken, skipDeviceLockEvaluation: true);
        }

        // Load, edit and replace act on the whole JSON document. A binding and a policy entry are
        // created for the caller if missing, and the caller's existing ScreenTime is overwritten
        // entirely.
        var policyDocument = await _policyStore.LoadDocumentAsync(cancellationToken);
        EnsureChildBinding(policyDocument, context.UserSid);
        var childPolicy = EnsureChildPolicy(policyDocument, context.UserSid);
        childPolicy.ScreenTime = BuildDeviceScheduleDemoPolicy(localStart, localEnd);
        // The revision increments, with a missing revision becoming 1. The hash is set to a demo
        // marker holding the Unix time, so the change is distinguishable from the previous
        // document.
        policyDocument.PolicyRevision = (policyDocument.PolicyRevision ?? 0) + 1;
        policyDocument.PolicyUpdatedAt = nowUtc;
        policyDocument.PolicyHash = $"demo-device-schedule:{nowUtc.ToUnixTimeSeconds()}";
        await _policyStore.ReplaceAsync(policyDocument, cancellationToken);

        // The policy core is reloaded after the write so that tracking and the status query below
        // use the new schedule.
        var loaded = await _policyCoreHost.LoadPoliciesAsync("device_lock_schedule_demo", cancellationToken);
        await _screenTimeActivityTracker.EnsureTrackedAsync(
            loaded,
            context.UserSid,
            context.ProcessId,
            context.ProcessName,
            nowUtc,
            nowUtc,
            "device_lock_schedule_demo",
            true,
            cancellationToken);

        // The device target is read after the reload; its RemainingSeconds feeds the message,
        // falling back to the window length when the target is absent.
        var statusSnapshot = await _policyCoreHost.QueryStatusAsync(context.UserSid, nowUtc, true, cancellationToken);
        var deviceTarget = statusSnapshot.Targets.FirstOrDefault(static target =>
            target.TargetKind.Equals("screen_time", StringComparison.OrdinalIgnoreCase)
            && target.TrackingKey.Equals("screen:device", StringComparison.OrdinalIgnoreCase));

        var start = localStart.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        var end = localEnd.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        var controlResult = new CompanionControlResult
        {
            TrackingKey = "screen:device",
            DisplayName = "Device lock demo",
            Action = action,
            Succeeded = true,
            Message = $"Set this device allow window to {start}-{end} local time. Remaining: {FormatDuration(deviceTarget?.RemainingSeconds ?? windowSeconds)}."
        };

        await _diagnostics.WriteAsync("device_lock_schedule_demo_result", new
        {
            context.UserSid,
            context.ProcessId,
            context.ProcessName,
            context.SessionId,
            RequestedWindowSeconds = requestedWindowSeconds,
            WindowSeconds = windowSeconds,
            LocalStart = start,
            LocalEnd = end,
            policyDocument.PolicyRevision,
            TargetState = deviceTarget?.State,
            TargetReasonCode = deviceTarget?.ReasonCode,
            TargetRemainingSeconds = deviceTarget?.RemainingSeconds,
            controlResult.Succeeded,
            controlResult.Message
        }, cancellationToken);

        // Unlike the rejection path, this response runs normal device-lock evaluation against the
        // new schedule.
        return await BuildResponseAsync(context.UserSid, controlResult, cancellationToken);
    }

    /// <summary>
    /// When the caller has no device limit, resolve a bound child SID that has a device screen-time limit so the
    /// demo still lands on that user.
    /// </summary>
    private async Task<(string SubjectSid, PolicyCoreStatusTarget Target)?> TryResolveChildDeviceTargetAsync(
        LoadedPolicySet loaded,
        string callerSid,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // Candidates come from bindings first, then policies, skipping blanks and the caller, and
        // deduplicated ignoring case. Each candidate costs one status query, and the first with a
        // positive device limit wins, so binding order decides between several limited children.
        var childSids = loaded.Document.ChildBindings
            .Select(static b => b.UserSid)
            .Concat(loaded.Document.ChildPolicies.Select(static p => p.UserSid))
            .Where(static sid => !string.IsNullOrWhiteSpace(sid))
            .Where(sid => !sid.Equals(callerSid, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var childSid in childSids)
        {
            var childStatus = await _policyCoreHost.QueryStatusAsync(childSid, nowUtc, false, cancellationToken);
            var target = childStatus.Targets.FirstOrDefault(static t =>
                string.Equals(t.TargetKind, "screen_time", StringComparison.OrdinalIgnoreCase)
                && string.Equals(t.TrackingKey, "screen:device", StringComparison.OrdinalIgnoreCase)
                && t.DailyLimitSeconds > 0);
            if (target is not null)
            {
                return (childSid, target);
            }
        }

        // Null means no other user has a positive device screen-time limit, which leaves the
        // caller's own target in force.
        return null;
    }

    // Mutate the current usage bucket so immediate evaluate uses caller-supplied time left without waiting on the Keeper tracker.
    private async Task GuaranteeDeviceRemainingAsync(
        string userSid,
        int minRemainingSeconds,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // Ensures the device target shows at least minRemainingSeconds left by lowering today's
        // foreground usage. It does nothing when there is no device target, when the limit is not
        // positive, when enough time already remains, or when today's bucket is missing.
        var statusSnapshot = await _policyCoreHost.QueryStatusAsync(userSid, nowUtc, false, cancellationToken);
        var deviceTarget = statusSnapshot.Targets.FirstOrDefault(target =>
            string.Equals(target.TargetKind, "screen_time", StringComparison.OrdinalIgnoreCase)
            && string.Equals(target.TrackingKey, "screen:device", StringComparison.OrdinalIgnoreCase));
        if (deviceTarget is null || deviceTarget.DailyLimitSeconds <= 0)
        {
            return;
        }

        if (deviceTarget.RemainingSeconds >= minRemainingSeconds)
        {
            return;
        }

        // For example, with limit 3600, minimum 900 and 300 remaining, the target usage is 2700. A
        // minimum larger than the limit, such as 14400 against 3600, floors the target usage at 0.
        var targetUsageSeconds = Math.Max(0, deviceTarget.DailyLimitSeconds - minRemainingSeconds);
        var snapshot = await _policyCoreHost.GetSnapshotAsync(cancellationToken);
        var usageDate = _deviceLockCoordinator.GetUsageDate(nowUtc);
        var bucket = snapshot.UsageBuckets.FirstOrDefault(b =>
            string.Equals(b.TrackingKey, "screen:device", StringComparison.OrdinalIgnoreCase)
            && string.Equals(b.SubjectPlatformId, userSid, StringComparison.OrdinalIgnoreCase)
            && string.Equals(b.UsageDate, usageDate, StringComparison.OrdinalIgnoreCase));

        // Unlike the warning demo, no bucket is created here; a missing bucket means nothing has
        // been used that could be lowered.
        if (bucket is null)
        {
            return;
        }

        // Min keeps usage that is already below the target, so foreground 3300 becomes 2700 while
        // 2000 stays 2000. Background and idle time are still zeroed in both cases.
        bucket.Usage.ForegroundSeconds = Math.Min(bucket.Usage.ForegroundSeconds, targetUsageSeconds);
        bucket.Usage.BackgroundSeconds = 0;
        bucket.Usage.IdleSeconds = 0;
        await _policyCoreHost.ReplaceSnapshotAsync(snapshot, cancellationToken);

        await _diagnostics.WriteAsync("screen_time_grant_guarantee", new
        {
            userSid,
            deviceTarget.DailyLimitSeconds,
            MinRemainingSeconds = minRemainingSeconds,
            TargetUsageSeconds = targetUsageSeconds,
            ForegroundSeconds = bucket.Usage.ForegroundSeconds
        }, cancellationToken);
    }

    private static CompanionControlResult BuildDeviceLockDebugResult(
        CompanionPipeRequest request,
        CompanionDeviceLockCommand? deviceLockCommand,
        KeeperEMLaunchResult? launchResult)
    {
        var action = request.Action.Trim().ToLowerInvariant();
        // The warning and next-unlock texts need a command; without one they fall to the
        // "unsupported" text. For example, a command with 90 seconds gives "Warning queued for 1m
        // 30s.", and "debug_reset" has a fixed text either way.
        var message = action switch
        {
            "debug_warning" when deviceLockCommand is not null => $"Warning queued for {FormatDuration(deviceLockCommand.RemainingSeconds)}.",
            "debug_unlock_next" when deviceLockCommand is not null => $"Post-login warning #{deviceLockCommand.UnlockCount} queued for {FormatDuration(deviceLockCommand.RemainingSeconds)}.",
            "debug_reset" => "Device lock demo state reset.",
            _ => "Unsupported device lock debug action."
        };

        // The launcher's message is appended only when a launch was attempted, which happens only
        // when a command was produced.
        if (launchResult is not null)
        {
            message = $"{message} Keeper EM launch: {launchResult.Message}.";
        }

        return new CompanionControlResult
        {
            TrackingKey = "screen:device",
            DisplayName = "Device lock demo",
            Action = action,
            Succeeded = action is "debug_warning" or "debug_unlock_next" or "debug_reset",
            Message = message
        };
    }

    /// <summary>
    /// Turns the direct workstation-lock result into a demo control result; on failure the locker's
    /// own message is passed through.
    /// </summary>
    private static CompanionControlResult BuildImmediateDeviceLockDebugResult(
        CompanionPipeRequest request,
        DeviceLockResult lockResult)
    {
        var action = request.Action.Trim().ToLowerInvariant();
        return new CompanionControlResult
        {
            TrackingKey = "screen:device",
            DisplayName = "Device lock demo",
            Action = action,
            Succeeded = lockResult.Succeeded,
            Message = lockResult.Succeeded
                ? "Immediate workstation lock requested by SolleTor Keeper Service."
                : lockResult.Message
        };
    }

    /// <summary>
    /// Success means AcknowledgeLock matched a pending command. A blank Action is reported as
    /// "locked"; any other value is trimmed and lowercased.
    /// </summary>
    private static CompanionControlResult BuildDeviceLockAckResult(
        CompanionPipeRequest request,
        CompanionDeviceLockCommand? deviceLockCommand) =>
        new()
        {
            TrackingKey = "screen:device",
            DisplayName = "Device lock",
            Action = string.IsNullOrWhiteSpace(request.Action) ? "locked" : request.Action.Trim().ToLowerInvariant(),
            Succeeded = deviceLockCommand is not null,
            Message = deviceLockCommand is null
                ? "No matching device lock command was pending."
                : "Device lock acknowledged."
        };

    /// <summary>
    /// Negative input is clamped to 0. At least one minute is shown as whole minutes plus two-digit
    /// seconds, so 3725 gives "62m 05s" and 45 gives "45s"; minutes are not split into hours.
    /// </summary>
    private static string FormatDuration(int totalSeconds)
    {
        var clampedSeconds = Math.Max(0, totalSeconds);
        var duration = TimeSpan.FromSeconds(clampedSeconds);
        return duration.TotalMinutes >= 1
            ? $"{(int)duration.TotalMinutes}m {duration.Seconds:D2}s"
            : $"{duration.Seconds}s";
    }

    /// <summary>
    /// Rebuilds the value with seconds set to zero and no sub-second part, keeping the same offset;
    /// 14:37:42.5 becomes 14:37:00.
    /// </summary>
    private static DateTimeOffset RoundDownToMinute(DateTimeOffset value) =>
        new(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0, value.Offset);

    /// <summary>
    /// Values already on a whole minute are unchanged; anything past it moves to the next minute,
    /// so 14:57:00.4 becomes 14:58:00.
    /// </summary>
    private static DateTimeOffset RoundUpToMinute(DateTimeOffset value)
    {
        var rounded = RoundDownToMinute(value);
        return value == rounded ? rounded : rounded.AddMinutes(1);
    }

    /// <summary>
    /// Adds a binding only when none exists for the SID, ignoring case, so repeated demo or grant
    /// calls never duplicate bindings. The new entry uses the SID as its display name.
    /// </summary>
    private static void EnsureChildBinding(PolicyFileDocument policyDocument, string userSid)
    {
        if (policyDocument.ChildBindings.Any(binding => binding.UserSid.Equals(userSid, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        policyDocument.ChildBindings.Add(new PolicyChildBindingEntry
        {
            ChildId = $"local:{userSid}",
            UserSid = userSid,
            DisplayName = userSid
        });
    }

    /// <summary>
    /// Returns the existing entry, matched ignoring case, so edits made by callers land in the
    /// loaded document. Otherwise it appends a bare entry for the SID.
    /// </summary>
    private static ChildPolicyEntry EnsureChildPolicy(PolicyFileDocument policyDocument, string userSid)
    {
        var childPolicy = policyDocument.ChildPolicies.FirstOrDefault(policy =>
            policy.UserSid.Equals(userSid, StringComparison.OrdinalIgnoreCase));
        if (childPolicy is not null)
        {
            return childPolicy;
        }

        childPolicy = new ChildPolicyEntry
        {
            UserSid = userSid
        };
        policyDocument.ChildPolicies.Add(childPolicy);
        return childPolicy;
    }

    /// <summary>
    /// Produces one device rule per day in PolicyWeekdays. Only the day matching localStart's
    /// weekday gets the start–end interval; the others allow 00:00–23:59, and each day gets a
    /// 480-minute limit.
    /// </summary>
    private static ScreenTimePolicy BuildDeviceScheduleDemoPolicy(
        DateTimeOffset localStart,
        DateTimeOffset localEnd)
    {
        var start = localStart.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        var end = localEnd.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        var currentDay = ToPolicyWeekday(localStart.DayOfWeek);

        return new ScreenTimePolicy
        {
            Devices =
            [
                new ScreenTimeDevicePolicy
                {
                    // Hard-coded platform and display name. They match the label used for the
                    // "screen:device" key elsewhere in this class.
                    Platform = "windows",
                    DisplayName = "Screen Time (This Device)",
                    WeekdayRules = PolicyWeekdays.Select(day => new ScreenTimeDayRule
                    {
                        DaysOfWeek = [day],
                        TotalLimitMinutes = 480,
                        AllowedIntervals = day.Equals(currentDay, StringComparison.OrdinalIgnoreCase)
                            ? [new LocalTimeRange { Start = start, End = end }]
                            : [new LocalTimeRange { Start = "00:00", End = "23:59" }]
                    }).ToList()
                }
            ]
        };
    }

    /// <summary>
    /// Sunday is handled by the default arm, so every DayOfWeek value maps to a code listed in
    /// PolicyWeekdays.
    /// </summary>
    private static string ToPolicyWeekday(DayOfWeek dayOfWeek) => dayOfWeek switch
    {
        DayOfWeek.Monday => "mon",
        DayOfWeek.Tuesday => "tue",
        DayOfWeek.Wednesday => "wed",
        DayOfWeek.Thursday => "thu",
        DayOfWeek.Friday => "fri",
        DayOfWeek.Saturday => "sat",
        _ => "sun"
    };

    /// <summary>
    /// Handles a child's request for more time on a tracking key, which defaults to the device key.
    /// With remote sync it only relays the request. Otherwise it grants the time at once by adding
    /// a daily override, reloading policies and clearing the coordinator's state for the child.
    /// </summary>
    private async Task<CompanionPipeResponse> HandleScreenTimeRequestAsync(
        CompanionClientContext context,
        CompanionPipeRequest request,
        CancellationToken cancellationToken)
    {
        var nowUtc = _clock.UtcNow;
        // Non-blank keys are normalized with the same AppPolicy rule used for watched-app
        // matching, so overrides line up with policy keys.
        var trackingKey = string.IsNullOrWhiteSpace(request.TrackingKey)
            ? "screen:device"
            : AppPolicy.NormalizeTrackingKey(request.TrackingKey);
        var displayName = trackingKey.Equals("screen:device", StringComparison.OrdinalIgnoreCase)
            ? "Screen Time (This Device)"
            : trackingKey;

        // With remote sync enabled the request is relayed to the parent and never granted locally; the child is
        // told the relay outcome.
        if (_remoteSyncEnabled)
        {
            // The relay receives the raw RequestedMinutes; the clamp below applies only to the
            // local path. Its outcome and requested minutes come back in the relay result.
            var relayed = await _timeRequestRelay.RequestAsync(context.UserSid, trackingKey, request.RequestedMinutes, cancellationToken);
            if (relayed.Sent)
            {
                // The event is recorded only when the relay reports Sent. A missing relay request
                // id is replaced by a locally generated one in the same format as the local path.
                await RecordLocalScreenTimeRequestAsync(context.UserSid, relayed.RequestId ?? $"screen-time-request:{Guid.NewGuid():N}", trackingKey, displayName, relayed.RequestedMinutes, nowUtc, cancellationToken);
            }

            // Relay failures return a normal snapshot with Succeeded false. The child-facing text
            // comes from CompanionTimeRequestRelay.ChildMessage.
            return await BuildResponseAsync(context.UserSid, new CompanionControlResult
            {
                TrackingKey = trackingKey,
                DisplayName = displayName,
                Action = "request_screen_time",
                Succeeded = relayed.Sent,
                Message = CompanionTimeRequestRelay.ChildMessage(relayed.Outcome, relayed.StatusCode, relayed.Reason, relayed.RequestedMinutes),
                Outcome = relayed.Outcome,
                RequestId = relayed.RequestId
            }, cancellationToken);
        }

        // A missing request gives 15 minutes; other values are clamped to 1–240, so 0 becomes 1
        // and 500 becomes 240.
        var requestedMinutes = Math.Clamp(request.RequestedMinutes ?? 15, 1, 240);
        var requestId = $"screen-time-request:{Guid.NewGuid():N}";
        var usageDate = _deviceLockCoordinator.GetUsageDate(nowUtc);

        // Recorded before the grant attempt and failure-tolerant, so the request appears in the
        // policy core even when the grant below fails.
        await RecordLocalScreenTimeRequestAsync(context.UserSid, requestId, trackingKey, displayName, requestedMinutes, nowUtc, cancellationToken);

        var granted = false;
        string message;
        // Everything inside runs in order: write the override, reload policies, top up the device
        // bucket, then clear lock state. Any exception other than cancellation yields
        // "grant_failed" without undoing earlier steps.
        try
        {
            var policyDocument = await _policyStore.LoadDocumentAsync(cancellationToken);
            EnsureChildBinding(policyDocument, context.UserSid);
            var childPolicy = EnsureChildPolicy(policyDocument, context.UserSid);
            // Each grant appends a new add_minutes override for today's usage date, keyed by the
            // new request id. Repeated requests therefore stack: two 15-minute grants add 30
            // minutes.
            childPolicy.DailyOverrides ??= [];
            childPolicy.DailyOverrides.Add(new DailyOverrideEntry
            {
                TrackingKey = trackingKey,
                OverrideType = "add_minutes",
                ValueMinutes = requestedMinutes,
                AppliesToDate = usageDate,
                TransactionId = requestId
            });
            // The revision bump and the grant-specific hash mark the document as changed before it
            // is written back.
            policyDocument.PolicyRevision = (policyDocument.PolicyRevision ?? 0) + 1;
            policyDocument.PolicyUpdatedAt = nowUtc;
            policyDocument.PolicyHash = $"screen-time-grant:{requestId}";
            await _policyStore.ReplaceAsync(policyDocument, cancellationToken);

            // The reload is needed before GuaranteeDeviceRemainingAsync so that its status query
            // already includes the new override.
            await _policyCoreHost.LoadPoliciesAsync("screen_time_request_autogrant", cancellationToken);
            if (trackingKey.Equals("screen:device", StringComparison.OrdinalIgnoreCase))
            {
                // For the device key only, today's usage is lowered so that at least the granted
                // minutes remain. Example: 15 minutes gives a minimum of 900 seconds.
                await GuaranteeDeviceRemainingAsync(
                    context.UserSid,
                    requestedMinutes * 60,
                    nowUtc,
                    cancellationToken);
            }
            // Cleared after the grant so that lock or warning state already reached for this user
            // does not carry over into the new allowance.
            _deviceLockCoordinator.ClearState(context.UserSid);
            granted = true;
            message = $"Granted {requestedMinutes} more minute(s).";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The catch filter lets OperationCanceledException propagate, so a cancelled request
            // never reports "grant_failed".
            _logger.LogError(ex, "Failed to auto-grant screen-time request for {UserSid}.", context.UserSid);
            message = "Could not grant more time right now.";
        }

        var outcome = granted ? "granted_locally" : "grant_failed";

        // RemoteEnabled is always false here, because the relay path returns earlier without
        // writing this record.
        await _diagnostics.WriteAsync("screen_time_request", new ScreenTimeRequestRecord
        {
            UserSid = context.UserSid,
            TrackingKey = trackingKey,
            TargetKind = CompanionTimeRequestRelay.TargetKindFor(trackingKey),
            RequestedMinutes = requestedMinutes,
            Outcome = outcome,
            Granted = granted,
            RemoteEnabled = false,
            RequestId = requestId
        }, cancellationToken);

        return await BuildResponseAsync(context.UserSid, new CompanionControlResult
        {
            TrackingKey = trackingKey,
            DisplayName = displayName,
            Action = "request_screen_time",
            Succeeded = granted,
            Message = message,
            Outcome = outcome
        }, cancellationToken);
    }

    /// <summary>
    /// Submits a request_more_time event with the request details. Failures other than cancellation
    /// are logged as warnings and swallowed, so recording never blocks a grant or relay response.
    /// </summary>
    private async Task RecordLocalScreenTimeRequestAsync(
        string userSid,
        string requestId,
        string trackingKey,
        string displayName,
        int requestedMinutes,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        try
        {
            await _policyCoreHost.SubmitEventAsync("request_more_time", "companion_request", nowUtc, new Dictionary<string, object?>
            {
                ["subject_platform_id"] = userSid,
                ["request_id"] = requestId,
                ["tracking_key"] = trackingKey,
                ["display_name"] = displayName,
                ["requested_minutes"] = requestedMinutes,
                ["message"] = "Child requested more screen time."
            }, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to record screen-time request for {UserSid}.", userSid);
        }
    }

    /// <summary>
    /// Assembles the full per-user reply. Policies are reloaded and status is queried on every
    /// call, and the device-lock command is either evaluated here or taken from the override.
    /// Per-user lists are then gathered from the stores; notifications are collected with
    /// DequeueAll, while close commands and guidance use GetActive.
    /// </summary>
    private async Task<CompanionPipeResponse> BuildResponseAsync(
        string userSid,
        CompanionControlResult? controlResult,
        CancellationToken cancellationToken,
        CompanionDeviceLockCommand? deviceLockCommandOverride = null,
        bool skipDeviceLockEvaluation = false)
    {
        var nowUtc = _clock.UtcNow;
        // The loaded snapshot supplies the effective policies for watched apps and path-permission
        // requests; the status snapshot supplies live quota state.
        var loaded = await _policyCoreHost.LoadPoliciesAsync("companion_pipe", cancellationToken);
        var statusSnapshot = await _policyCoreHost.QueryStatusAsync(userSid, nowUtc, true, cancellationToken);
        var deviceLockCommand = deviceLockCommandOverride;
        if (!skipDeviceLockEvaluation)
        {
            // Probe the session lock state only when the device daily limit is spent (or blocked); the
            // coordinator handles actual lock/warn behavior.
            var shouldProbeSessionForLock = ShouldProbeSessionForDeviceLock(statusSnapshot);
            // Both flags stay false when probing is skipped, when the user has no session, or when
            // the lock check fails, so the coordinator can tell "unknown" apart from a confirmed
            // locked or unlocked state.
            var foundSessionId = 0;
            var hasSession = shouldProbeSessionForLock && _processInspector.TryGetSessionId(userSid, out foundSessionId);
            var sessionUnlocked = false;
            var sessionLocked = false;
            if (hasSession && _processInspector.TryCheckSessionLocked(foundSessionId, out var locked))
            {
                sessionUnlocked = !locked;  // locked probe succeeded
                sessionLocked = locked;
            }

            // The coordinator's result replaces the override whenever evaluation runs, so callers
            // pass an override only together with skipDeviceLockEvaluation.
            deviceLockCommand = await _deviceLockCoordinator.EvaluateAsync(
                userSid,
                sessionUnlocked,
                sessionLocked,
                statusSnapshot,
                nowUtc,
                cancellationToken);
        }

        // GeneratedAtUtc and each status's UpdatedAtUtc use the status snapshot's time, not this
        // method's clock reading. UsedSeconds reports billable seconds.
        return new CompanionPipeResponse
        {
            GeneratedAtUtc = statusSnapshot.GeneratedAtUtc,
            Statuses = statusSnapshot.Targets.Select(target => new CompanionQuotaStatus
            {
                TrackingKey = target.TrackingKey,
                DisplayName = target.DisplayName,
                State = target.State,
                ReasonCode = target.ReasonCode,
                StatusMessage = BuildCompanionStatusMessage(target),
                RemainingSeconds = target.RemainingSeconds,
                UsedSeconds = target.Usage.BillableSeconds,
                DailyLimitSeconds = target.DailyLimitSeconds,
                UpdatedAtUtc = statusSnapshot.GeneratedAtUtc,
                TemporaryUnlockUntil = target.TemporaryUnlockUntil
            }).ToList(),
            Notifications = _notificationStore.DequeueAll(userSid).ToList(),
            WatchedApps = BuildWatchedApps(userSid, statusSnapshot, loaded.Snapshot, nowUtc).ToList(),
            PathPermissionRequests = (await BuildPathPermissionRequestsAsync(userSid, loaded.Snapshot, cancellationToken)).ToList(),
            UnknownAppCandidates = BuildUnknownAppCandidates(userSid, nowUtc).ToList(),
            ApprovedApps = BuildApprovedApps(userSid).ToList(),
            DeviceLockCommand = deviceLockCommand,
            ProcessCloseCommands = _processCloseStore.GetActive(userSid).ToList(),
            GuidanceMessages = _guidanceStore.GetActive(userSid).ToList(),
            ControlResult = controlResult
        };
    }

    // Approved apps for the user, carried as their own list rather than in StatusMessage.
    private IEnumerable<CompanionApprovedApp> BuildApprovedApps(string userSid)
    {
        // With no approval store the list is empty. Otherwise each stored approval for the user is
        // projected, including the optional expiry.
        if (_approvedAppStore is null)
        {
            return [];
        }

        return _approvedAppStore.GetApprovalsForUser(userSid)
            .Select(approval => new CompanionApprovedApp
            {
                AppName = approval.AppName,
                ExecutablePath = approval.ExecutablePath,
                ApprovedUntilUtc = approval.ApprovedUntilUtc,
                ApprovedAtUtc = approval.ApprovedAtUtc
            });
    }

    /// <summary>
    /// Returns the SID the reply should describe, along with the result. A caller who is a
    /// monitored child is refused first, before the store or input are checked; only then is the
    /// target resolved and an approval written or removed.
    /// </summary>
    private async Task<(string TargetUserSid, CompanionControlResult Result)> ExecuteApprovalAsync(
        CompanionClientContext context,
        CompanionPipeRequest request,
        CancellationToken cancellationToken)
    {
        var isRevoke = string.Equals(request.Command, "revoke_app", StringComparison.OrdinalIgnoreCase);
        var action = isRevoke ? "revoke_app" : "approve_app";
        // A blank UserSid targets the caller; any other value is trimmed and used as the target.
        var targetSid = string.IsNullOrWhiteSpace(request.UserSid)
            ? context.UserSid
            : request.UserSid.Trim();
        // request.Action serves as the app name when AppName is blank, so both fields are checked
        // before the empty-input refusal below.
        var appName = string.IsNullOrWhiteSpace(request.AppName) ? request.Action : request.AppName;

        // The check is on the caller, not the target, so a monitored child cannot change approvals
        // for anyone, including itself.
        if (await IsMonitoredChildAsync(context.UserSid, cancellationToken))
        {
            return (context.UserSid, new CompanionControlResult
            {
                Action = action,
                Succeeded = false,
                Message = "App approvals cannot be changed from a monitored account."
            });
        }

        if (_approvedAppStore is null)
        {
            return (targetSid, new CompanionControlResult
            {
                Action = action,
                Succeeded = false,
                Message = "Approval store is not available."
            });
        }

        // A target can still be blank here when both request.UserSid and the caller's SID are
        // blank.
        if (string.IsNullOrWhiteSpace(targetSid) || string.IsNullOrWhiteSpace(appName))
        {
            return (targetSid, new CompanionControlResult
            {
                Action = action,
                Succeeded = false,
                Message = "An app name and target user are required."
            });
        }

        // Approvals are keyed by the exact executable path when one is given.
        var executablePath = string.IsNullOrWhiteSpace(request.ExecutablePath) ? null : request.ExecutablePath;

        // The revoke passes the optional executable path and records the caller as the updater; it
        // always reports success once the store call returns.
        if (isRevoke)
        {
            await _approvedAppStore.RevokeAsync(targetSid, appName, executablePath, updatedBySid: context.UserSid, cancellationToken: cancellationToken);
            return (targetSid, new CompanionControlResult
            {
                Action = action,
                DisplayName = appName,
                Succeeded = true,
                Message = $"Approval revoked for {appName}."
            });
        }

        // A positive ApprovedUntilSeconds makes the approval expire; otherwise it does not.
        DateTimeOffset? approvedUntil = request.ApprovedUntilSeconds is { } seconds && seconds > 0
            ? _clock.UtcNow.AddSeconds(seconds)
            : null;

        // For example, ApprovedUntilSeconds 3600 gives an expiry one hour from the clock's now,
        // while 0, a negative value or null gives no expiry.
        await _approvedAppStore.ApproveAsync(
            targetSid,
            appName,
            executablePath,
            approvedUntil,
            updatedBySid: context.UserSid,
            cancellationToken: cancellationToken);

        return (targetSid, new CompanionControlResult
        {
            Action = action,
            DisplayName = appName,
            Succeeded = true,
            Message = approvedUntil is null
                ? $"{appName} approved."
                : $"{appName} approved until {approvedUntil:u}."
        });
    }

    /// <summary>
    /// Reloads the policy document on each call and tests membership in ChildSids ignoring case.
    /// </summary>
    private async Task<bool> IsMonitoredChildAsync(string userSid, CancellationToken cancellationToken)
    {
        var policyDocument = await _policyStore.LoadDocumentAsync(cancellationToken);
        return policyDocument.ChildSids().Contains(userSid, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Watched rows come from the effective policies, so apps with no usage today are still listed; the status
    /// snapshot only adds live state where a target exists.
    /// </summary>
    private IEnumerable<CompanionWatchedApp> BuildWatchedApps(string userSid, PolicyCoreStatusSnapshot statusSnapshot, PolicySnapshot policies, DateTimeOffset nowUtc)
    {
        // Only app and web targets are indexed, by normalized key. ToDictionary throws
        // ArgumentException when two targets normalize to the same key, so those keys must be
        // unique.
        var appTargetsByTrackingKey = statusSnapshot.Targets
            .Where(static target =>
                string.Equals(target.TargetKind, "app", StringComparison.OrdinalIgnoreCase)
                || string.Equals(target.TargetKind, "web", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(
                static target => AppPolicy.NormalizeTrackingKey(target.TrackingKey),
                static target => target,
                StringComparer.OrdinalIgnoreCase);

        // Rows come from effective policies, so a policy with no status target still appears, with
        // state "idle" and no remaining time.
        return policies.GetEffectivePoliciesForUser(userSid)
            .Select(policy =>
            {
                var trackingKey = policy.EffectiveTrackingKey;
                var hasTarget = appTargetsByTrackingKey.TryGetValue(trackingKey, out var target);
                // Without a matching target the process list is empty and ActiveProcessCount is 0.
                var processIds = hasTarget ? target!.ActiveRuntimeIds : [];
                // Precedence: override block, then outside the schedule, then temporary unlock,
                // then the live target state, then "idle". A policy both blocked now and
                // temporarily unlocked shows "blocked_override".
                var computedState = policy.BlockedNow
                    ? "blocked_override"
                    : !policy.IsWithinAllowedLocalTimeRange(nowUtc)
                        ? "blocked_schedule"
                        : policy.IsTemporarilyUnlocked(nowUtc)
                            ? "temporary_unlock"
                            : hasTarget ? target!.State : "idle";

                // Only the "blocked" state and the fallback arm read the target's reason code; the
                // policy-derived states use fixed texts.
                var (reasonCode, statusMessage) = DescribeWatchedAppState(computedState, policy, hasTarget ? target : null);

                // Both values are null when the policy has no schedule restriction or the
                // evaluator finds no next boundary.
                var (nextChangeUtc, nextAllowed) = ResolveScheduleNextChange(policy, nowUtc);

                return new CompanionWatchedApp
                {
                    TrackingKey = trackingKey,
                    DisplayName = policy.EffectiveDisplayName,
                    State = computedState,
                    ReasonCode = reasonCode,
                    StatusMessage = statusMessage,
                    RemainingSeconds = hasTarget ? target!.RemainingSeconds : null,
                    DailyLimitSeconds = policy.EffectiveDailyLimitSeconds,
                    ActiveProcessCount = processIds.Count,
                    ActiveProcessIds = processIds.ToList(),
                    TemporaryUnlockUntil = policy.IsTemporarilyUnlocked(nowUtc) ? policy.TemporaryUnlockUntil : null,
                    ScheduleNextChangeUtc = nextChangeUtc,
                    ScheduleAllowedAfterChange = nextAllowed
                };
            })
            .OrderBy(app => app.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(app => app.TrackingKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A "blocked" state keeps known quota reasons with friendly texts, passes other reason codes
    /// through with a generic text, and uses "blocked" for a blank reason. Unlisted states return
    /// the target's reason, or empty, with no message.
    /// </summary>
    private static (string ReasonCode, string StatusMessage) DescribeWatchedAppState(
        string state,
        AppPolicy policy,
        PolicyCoreStatusTarget? target)
    {
        return state switch
        {
            "blocked_override" => ("blocked_override", "Blocked by an active parent override."),
            "blocked_schedule" => ("blocked_schedule", "Blocked by the current allowed-time schedule."),
            "temporary_unlock" => ("temporary_unlock", policy.TemporaryUnlockUntil is { } until
                ? $"Temporarily unlocked until {until.LocalDateTime:g}."
                : "Temporarily unlocked."),
            "blocked" => (target?.ReasonCode ?? string.Empty) switch
            {
                "blocked_quota_exhausted" => ("blocked_quota_exhausted", "Daily app limit exhausted."),
                "blocked_screen_time_exhausted" => ("blocked_screen_time_exhausted", "Daily screen-time limit exhausted."),
                var blockedReason => (string.IsNullOrWhiteSpace(blockedReason) ? "blocked" : blockedReason, "Blocked for today.")
            },
            _ => (target?.ReasonCode ?? string.Empty, string.Empty)
        };
    }

    /// <summary>
    /// The next boundary is computed in local time by ScheduleWindowEvaluator and returned in UTC,
    /// together with whether the app is allowed after that change.
    /// </summary>
    private static (DateTimeOffset? NextChangeUtc, bool? NextAllowed) ResolveScheduleNextChange(
        AppPolicy policy,
        DateTimeOffset nowUtc)
    {
        if (!policy.HasScheduleRestrictions)
        {
            return (null, null);
        }

        // The conversion uses the machine's local time zone, so boundaries follow the service
        // host's clock settings.
        var localNow = TimeZoneInfo.ConvertTime(nowUtc, TimeZoneInfo.Local);
        var boundary = ScheduleWindowEvaluator.NextBoundary(policy.AllowedLocalTimeRanges, localNow);
        return boundary is { } b ? (b.NextChangeLocal.ToUniversalTime(), b.AllowedAfterChange) : (null, null);
    }

    private async Task<IReadOnlyList<CompanionPathPermissionRequest>> BuildPathPermissionRequestsAsync(
        string userSid,
        PolicySnapshot policies,
        CancellationToken cancellationToken)
    {
        // Keyed by normalized tracking key; ToDictionary throws on duplicate keys among the user's
        // effective policies.
        var effectivePolicies = policies.GetEffectivePoliciesForUser(userSid)
            .ToDictionary(
                policy => AppPolicy.NormalizeTrackingKey(policy.EffectiveTrackingKey),
                policy => policy,
                StringComparer.OrdinalIgnoreCase);
        // Each pending request is either shown or queued for removal. A request is removed when
        // its key is no longer watched or its path is now allowed, so stale entries clear
        // themselves on the next snapshot.
        var requests = await _pathPermissionRequestStore.GetPendingForUserAsync(userSid, cancellationToken);
        var visibleRequests = new List<CompanionPathPermissionRequest>();
        var consumedEntries = new List<(string UserSid, string TrackingKey, string ExecutablePath)>();

        foreach (var request in requests)
        {
            if (!effectivePolicies.TryGetValue(AppPolicy.NormalizeTrackingKey(request.TrackingKey), out var policy))
            {
                consumedEntries.Add((request.UserSid, request.TrackingKey, request.ExecutablePath));
                continue;
            }

            // The request's executable path is checked against the policy's own path rules; an
            // allowed result means the request has been met.
            var pathEvaluation = policy.EvaluatePathAccess(request.ExecutablePath);
            if (pathEvaluation.IsAllowed)
            {
                consumedEntries.Add((request.UserSid, request.TrackingKey, request.ExecutablePath));
                continue;
            }

            // The state is "blocked" until the child actually asks, which sets RequestedAtUtc;
            // after that it is "requested".
            visibleRequests.Add(new CompanionPathPermissionRequest
            {
                TrackingKey = request.TrackingKey,
                DisplayName = request.DisplayName,
                ExecutablePath = request.ExecutablePath,
                LastBlockedAtUtc = request.LastBlockedAtUtc,
                RequestedAtUtc = request.RequestedAtUtc,
                State = request.RequestedAtUtc is null ? "blocked" : "requested"
            });
        }

        // All removals happen in one store call after the loop, even when the list is empty.
        await _pathPermissionRequestStore.RemoveEntriesAsync(consumedEntries, cancellationToken);

        // Most recently blocked first, with ties ordered by display name ignoring case.
        return visibleRequests
            .OrderByDescending(static request => request.LastBlockedAtUtc)
            .ThenBy(static request => request.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Handles "request_permission" and "kill" for a watched tracking key. Policies load before the
    /// input checks, so even a missing key costs a policy load. A kill stops every distinct active
    /// process of the caller's app target and records a process_stopped event for each one stopped.
    /// </summary>
    private async Task<CompanionControlResult> ExecuteControlAsync(
        CompanionClientContext context,
        CompanionPipeRequest request,
        CancellationToken cancellationToken)
    {
        var nowUtc = _clock.UtcNow;
        var trackingKey = AppPolicy.NormalizeTrackingKey(request.TrackingKey);
        var action = request.Action.Trim().ToLowerInvariant();
        var loaded = await _policyCoreHost.LoadPoliciesAsync("companion_control", cancellationToken);

        if (string.IsNullOrWhiteSpace(trackingKey))
        {
            return new CompanionControlResult
            {
                Action = action,
                Succeeded = false,
                Message = "Missing tracking key."
            };
        }

        // The key must match one of the caller's own policies, so one user cannot act on another
        // user's apps this way.
        if (!loaded.Snapshot.TryGetPolicyByTrackingKey(context.UserSid, trackingKey, out var policy) || policy is null)
        {
            return new CompanionControlResult
            {
                TrackingKey = trackingKey,
                Action = action,
                Succeeded = false,
                Message = "Tracking key is not watched for this user."
            };
        }

        if (action == "request_permission")
        {
            // The store decides success and message; a null ExecutablePath is passed on as
            // received.
            var submissionResult = await _pathPermissionRequestStore.SubmitRequestAsync(
                context.UserSid,
                trackingKey,
                request.ExecutablePath,
                cancellationToken);

            return new CompanionControlResult
            {
                TrackingKey = trackingKey,
                DisplayName = policy.EffectiveDisplayName,
                Action = action,
                TargetedProcessCount = 0,
                AffectedProcessCount = 0,
                Succeeded = submissionResult.Succeeded,
                Message = submissionResult.Message
            };
        }

        // Any action other than the two handled here is refused without touching processes.
        if (action != "kill")
        {
            return new CompanionControlResult
            {
                TrackingKey = trackingKey,
                DisplayName = policy.EffectiveDisplayName,
                Action = action,
                TargetedProcessCount = 0,
                AffectedProcessCount = 0,
                Succeeded = false,
                Message = "Unsupported control action."
            };
        }

        // Only "app" targets are considered, so web targets with the same key are never killed.
        // Distinct removes PIDs listed by more than one target.
        var status = await _policyCoreHost.QueryStatusAsync(context.UserSid, nowUtc, true, cancellationToken);
        var targetProcesses = status.Targets
            .Where(target => string.Equals(target.TargetKind, "app", StringComparison.OrdinalIgnoreCase)
                && target.TrackingKey.Equals(trackingKey, StringComparison.OrdinalIgnoreCase))
            .SelectMany(static target => target.ActiveRuntimeIds)
            .Distinct()
            .ToArray();
        if (targetProcesses.Length == 0)
        {
            return new CompanionControlResult
            {
                TrackingKey = trackingKey,
                DisplayName = policy.EffectiveDisplayName,
                Action = action,
                TargetedProcessCount = 0,
                AffectedProcessCount = 0,
                Succeeded = false,
                Message = "No active processes matched this watched app."
            };
        }

        var affectedProcessCount = 0;
        // Each PID is terminated on its own. A failure just leaves that PID uncounted, so three
        // targets with one success report 1 affected out of 3 targeted.
        foreach (var processId in targetProcesses)
        {
            var reason = $"Companion debug control requested '{action}'.";
            var killed = await _processEnforcer.TerminateAsync(
                processId,
                policy.EffectiveDisplayName,
                context.UserSid,
                reason,
                cancellationToken);
            // process_stopped is submitted only after a successful termination, timestamped with a
            // fresh clock reading.
            if (killed)
            {
                affectedProcessCount++;
                await _policyCoreHost.SubmitEventAsync("process_stopped", "companion_control", _clock.UtcNow, new PolicyCoreProcessStoppedPayload
                {
                    SubjectPlatformId = context.UserSid,
                    ProcessId = processId
                }, cancellationToken);
            }
        }

        // Succeeded is true whenever at least one process stopped, even if others failed.
        return new CompanionControlResult
        {
            TrackingKey = trackingKey,
            DisplayName = policy.EffectiveDisplayName,
            Action = action,
            TargetedProcessCount = targetProcesses.Length,
            AffectedProcessCount = affectedProcessCount,
            Succeeded = affectedProcessCount > 0,
            Message = affectedProcessCount > 0
                ? $"{action} affected {affectedProcessCount} process(es)."
                : $"{action} did not affect any running processes."
        };
    }

    /// <summary>
    /// True when a device screen-time target has a positive limit and is spent: no remaining
    /// seconds, a state starting with "blocked", or the screen-time-exhausted reason. A device with
    /// no limit is never probed.
    /// </summary>
    private static bool ShouldProbeSessionForDeviceLock(PolicyCoreStatusSnapshot statusSnapshot) =>
        statusSnapshot.Targets.Any(static target =>
            target.TargetKind.Equals("screen_time", StringComparison.OrdinalIgnoreCase)
            && target.TrackingKey.Equals("screen:device", StringComparison.OrdinalIgnoreCase)
            && target.DailyLimitSeconds > 0
            && (target.RemainingSeconds <= 0
                || target.State.StartsWith("blocked", StringComparison.OrdinalIgnoreCase)
                || target.ReasonCode.Equals("blocked_screen_time_exhausted", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Candidates that are now approved for their path are removed from the pending store and left
    /// out of the reply. With no approval store, the check is false and every candidate is
    /// returned.
    /// </summary>
    private IEnumerable<CompanionUnknownAppCandidate> BuildUnknownAppCandidates(string userSid, DateTimeOffset nowUtc)
    {
        var candidates = new List<CompanionUnknownAppCandidate>();
        foreach (var candidate in _unknownAppCandidateStore.GetPendingForUser(userSid))
        {
            // The approval check uses the snapshot's clock reading, so an approval expiring
            // exactly now is judged by the store against that same instant.
            if (_approvedAppStore?.IsApproved(userSid, candidate.AppName, candidate.ExecutablePath, nowUtc) == true)
            {
                _unknownAppCandidateStore.Remove(candidate.UserSid, candidate.AppName, candidate.ExecutablePath);
                continue;
            }

            candidates.Add(new CompanionUnknownAppCandidate
            {
                AppName = candidate.AppName,
                ExecutablePath = candidate.ExecutablePath,
                FirstSeenAtUtc = candidate.FirstSeenAtUtc,
                LastSeenAtUtc = candidate.LastSeenAtUtc,
                SeenCount = candidate.SeenCount
            });
        }

        return candidates;
    }

    /// <summary>
    /// Temporary unlock is matched ignoring case. The other states use an exact switch, and
    /// "blocked" picks a text by reason code, ignoring case; unrecognized states give an empty
    /// message.
    /// </summary>
    private static string BuildCompanionStatusMessage(PolicyCoreStatusTarget target)
    {
        if (target.State.Equals("temporary_unlock", StringComparison.OrdinalIgnoreCase))
        {
            return target.TemporaryUnlockUntil is { } unlockUntil
                ? $"Temporarily unlocked until {unlockUntil.LocalDateTime:g}."
                : "Temporarily unlocked.";
        }

        return target.State switch
        {
            "blocked_schedule" => "Blocked by the current allowed-time schedule.",
            "blocked_override" => "Blocked by an active parent override.",
            "blocked" when target.ReasonCode.Equals("blocked_quota_exhausted", StringComparison.OrdinalIgnoreCase)
                => "Daily app limit exhausted.",
            "blocked" when target.ReasonCode.Equals("blocked_screen_time_exhausted", StringComparison.OrdinalIgnoreCase)
                => "Daily screen-time limit exhausted.",
            "blocked" => "Blocked for today.",
            _ => string.Empty
        };
    }
}
