using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;
using SolleTor.Monitor.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Joins what happens on the machine to the policy engine. Process starts and stops, sweeps,
/// foreground and activity reports and browser visits of the children become engine events, and
/// the actions the engine answers with are carried out here: notices go to the child, processes
/// over their limit are closed (through the soft-termination grace unless the child keeps
/// relaunching them). Every program a child starts first passes the child execution guard.
/// </summary>
public sealed class MonitorOrchestrator
{
    private const string Platform = "windows";

    private readonly PolicyCoreHost _policyCoreHost;
    private readonly JsonFilePolicyStore _policyStore;
    private readonly AccountDisableReconciler _accountDisableReconciler;
    private readonly IProcessInspector _processInspector;
    private readonly ProcessMetadataResolver _metadataResolver;
    private readonly IProcessEnforcer _processEnforcer;
    private readonly INotificationPublisher _notificationPublisher;
    private readonly CompanionNotificationStore _notificationStore;
    private readonly CompanionProcessCloseStore _processCloseStore;
    private readonly PathPermissionRequestStore _pathPermissionRequestStore;
    private readonly UnknownAppCandidateStore _unknownAppCandidateStore;
    private readonly ApprovedAppStore _approvedAppStore;
    private readonly WebGuardLivenessStore _webGuardLivenessStore;
    private readonly IUserActivityProbe _userActivityProbe;
    private readonly KeeperEMLauncher _keeperEMLauncher;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly ILogger<MonitorOrchestrator> _logger;
    private readonly bool _enableChildExecutionGuard;
    private readonly ChildExecutionGuardPolicy _childExecutionGuard;
    private readonly SoftTerminationGate _softTerminationGate;
    private readonly RelaunchSpamTracker _relaunchSpamTracker;
    private readonly GroupVisibilityTracker _groupVisibility = new();
    private readonly TimeSpan _noticeCooldown;
    private readonly TimeSpan _webGuardGrace;
    private readonly TimeSpan _idleThreshold;
    private readonly Dictionary<string, DateTimeOffset> _lastNoticeByKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _lastVisibilityByKey = new(StringComparer.OrdinalIgnoreCase);

    public MonitorOrchestrator(
        PolicyCoreHost policyCoreHost,
        JsonFilePolicyStore policyStore,
        AccountDisableReconciler accountDisableReconciler,
        IProcessInspector processInspector,
        ProcessMetadataResolver metadataResolver,
        IProcessEnforcer processEnforcer,
        INotificationPublisher notificationPublisher,
        CompanionNotificationStore notificationStore,
        CompanionProcessCloseStore processCloseStore,
        PathPermissionRequestStore pathPermissionRequestStore,
        UnknownAppCandidateStore unknownAppCandidateStore,
        ApprovedAppStore approvedAppStore,
        WebGuardLivenessStore webGuardLivenessStore,
        IUserActivityProbe userActivityProbe,
        KeeperEMLauncher keeperEMLauncher,
        MonitorDiagnostics diagnostics,
        IOptions<MonitoringOptions> options,
        ILogger<MonitorOrchestrator> logger)
    {
        _policyCoreHost = policyCoreHost;
        _policyStore = policyStore;
        _accountDisableReconciler = accountDisableReconciler;
        _processInspector = processInspector;
        _metadataResolver = metadataResolver;
        _processEnforcer = processEnforcer;
        _notificationPublisher = notificationPublisher;
        _notificationStore = notificationStore;
        _processCloseStore = processCloseStore;
        _pathPermissionRequestStore = pathPermissionRequestStore;
        _unknownAppCandidateStore = unknownAppCandidateStore;
        _approvedAppStore = approvedAppStore;
        _webGuardLivenessStore = webGuardLivenessStore;
        _userActivityProbe = userActivityProbe;
        _keeperEMLauncher = keeperEMLauncher;
        _diagnostics = diagnostics;
        _logger = logger;

        var value = options.Value;
        _enableChildExecutionGuard = value.EnableChildExecutionGuard;
        _childExecutionGuard = new ChildExecutionGuardPolicy(value);
        var softDelay = TimeSpan.FromSeconds(Math.Max(0, value.SoftPostQuotaTerminationDelaySeconds));
        var relaunchWindow = TimeSpan.FromSeconds(Math.Max(0, value.RelaunchSpamWindowSeconds));
        // A key quiet for longer than the grace plus the relaunch window starts a fresh grace.
        _softTerminationGate = new SoftTerminationGate(softDelay, softDelay + relaunchWindow, value.SoftPostQuotaTerminationReasonCodes ?? []);
        _relaunchSpamTracker = new RelaunchSpamTracker(relaunchWindow, value.RelaunchSpamEscalationThreshold);
        _noticeCooldown = TimeSpan.FromSeconds(Math.Max(0, value.BlockedNotificationCooldownSeconds));
        _webGuardGrace = TimeSpan.FromSeconds(Math.Max(1, value.WebGuardLivenessGraceSeconds));
        _idleThreshold = TimeSpan.FromSeconds(Math.Max(1, value.IdleThresholdSeconds));
    }

    /// <summary>
    /// Re-enables accounts the lock fallback left disabled and that must not stay so. When the
    /// policy file cannot be read the child list counts as unknown.
    /// </summary>
    public async Task ReconcileDisabledAccountsAtStartupAsync(CancellationToken cancellationToken)
    {
        IReadOnlyCollection<string>? childSids = null;
        try
        {
            var document = await _policyStore.LoadDocumentAsync(cancellationToken);
            childSids = document.ChildSids().ToList();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Policy file unreadable at startup; disabled accounts are reconciled without the child list.");
        }

        var result = await _accountDisableReconciler.ReconcileAsync(childSids, cancellationToken);
        await _diagnostics.WriteAsync("account_disable_reconciled", new
        {
            reenabledFeatureOff = result.ReenabledFeatureOff.Count,
            reenabledOrphaned = result.ReenabledOrphaned.Count,
            keptDisabled = result.KeptDisabled.Count
        }, cancellationToken);
    }

    public async Task HandleProcessStartedAsync(int processId, string rawProcessName, DateTimeOffset occurredAtUtc, CancellationToken cancellationToken)
    {
        // Only a child's processes go further, so the costlier lookups (signer, package) are
        // made for them alone.
        if (!_processInspector.TryGetOwnerSid(processId, out var ownerSid) || string.IsNullOrWhiteSpace(ownerSid))
        {
            return;
        }

        var loaded = await _policyCoreHost.LoadPoliciesAsync("process_started", cancellationToken);
        if (!IsChild(ownerSid, loaded))
        {
            return;
        }

        var metadata = _metadataResolver.Resolve(processId, rawProcessName);
        var process = new ProcessSnapshot
        {
            ProcessId = processId,
            AppName = AppPolicy.NormalizeAppName(string.IsNullOrWhiteSpace(rawProcessName) ? metadata.ProcessName : rawProcessName),
            UserSid = ownerSid,
            ExecutablePath = metadata.ExecutablePath ?? string.Empty,
            PackageName = metadata.PackageName,
            DesktopId = metadata.DesktopId,
            CreationUtc = metadata.CreationUtc
        };
        if (await GuardAsync(loaded, process, occurredAtUtc, cancellationToken))
        {
            return;
        }

        var observation = ToObservation(loaded, process);
        var result = await _policyCoreHost.SubmitEventAsync("process_started", "process_lifecycle", occurredAtUtc, new PolicyCoreProcessStartedPayload
        {
            DeviceId = observation.DeviceId,
            Platform = Platform,
            SubjectPlatformId = process.UserSid,
            ProcessId = processId,
            ProcessStartedAtUtc = process.CreationUtc,
            RawProcessName = process.AppName,
            PackageName = process.PackageName,
            DesktopId = process.DesktopId,
            NormalizedPath = observation.NormalizedPath,
            PathPresent = observation.PathPresent,
            IsTrustedLocation = observation.IsTrustedLocation,
            IsOsComponent = observation.IsOsComponent,
            PathClass = AppOriginClassifier.OriginClassFor(process.ExecutablePath),
            SignerId = metadata.SignerName
        }, cancellationToken);
        await ExecuteActionsAsync(result.Actions, occurredAtUtc, launched: true, cancellationToken);
    }

    public async Task HandleProcessStoppedAsync(int processId, DateTimeOffset occurredAtUtc, CancellationToken cancellationToken)
    {
        var result = await _policyCoreHost.SubmitEventAsync("process_stopped", "process_lifecycle", occurredAtUtc, new PolicyCoreProcessStoppedPayload
        {
            Platform = Platform,
            ProcessId = processId
        }, cancellationToken);
        await ExecuteActionsAsync(result.Actions, occurredAtUtc, launched: false, cancellationToken);
    }

    /// <summary>
    /// Reports every running process of a child to the engine in one batch, catching what the
    /// lifecycle watcher missed; programs the guard blocks are closed instead of reported.
    /// </summary>
    public async Task RunSweepAsync(DateTimeOffset occurredAtUtc, CancellationToken cancellationToken)
    {
        var loaded = await _policyCoreHost.LoadPoliciesAsync("sweep", cancellationToken);
        var observations = new List<PolicyCoreProcessObservationPayload>();
        foreach (var process in _processInspector.CollectProcesses().Where(process => IsChild(process.UserSid, loaded)))
        {
            if (!await GuardAsync(loaded, process, occurredAtUtc, cancellationToken))
            {
                observations.Add(ToObservation(loaded, process));
            }
        }

        var result = await _policyCoreHost.SubmitEventAsync("process_snapshot_batch", "sweep", occurredAtUtc, new PolicyCoreProcessSnapshotBatchPayload
        {
            Scope = "processes",
            Observations = observations
        }, cancellationToken);
        await ExecuteActionsAsync(result.Actions, occurredAtUtc, launched: false, cancellationToken);
        await _diagnostics.WriteAsync("sweep_completed", new { processCount = observations.Count, actionCount = result.Actions.Count }, cancellationToken);
    }

    public async Task HandleUserActivityAsync(DateTimeOffset occurredAtUtc, TimeSpan idleThreshold, CancellationToken cancellationToken)
    {
        if (!_userActivityProbe.TryGetIdleDuration(out var idle)
            || !_userActivityProbe.TryGetForegroundProcessId(out var processId)
            || !_processInspector.TryGetOwnerSid(processId, out var ownerSid)
            || string.IsNullOrWhiteSpace(ownerSid))
        {
            return;
        }

        await ReportForegroundAsync(ownerSid, processId, idle >= idleThreshold, occurredAtUtc, "activity_probe", cancellationToken);
    }

    /// <summary>
    /// The live quota check: the engine accounts the time since the last check and answers with
    /// any warning or block that is now due.
    /// </summary>
    public async Task EvaluateActiveSessionsAsync(DateTimeOffset occurredAtUtc, CancellationToken cancellationToken)
    {
        var result = await _policyCoreHost.TickAsync("live_quota_check", occurredAtUtc, cancellationToken);
        await ExecuteActionsAsync(result.Actions, occurredAtUtc, launched: false, cancellationToken);
    }

    public Task FlushActiveUsageAsync(DateTimeOffset occurredAtUtc, CancellationToken cancellationToken)
    {
        return FlushActiveUsageAsync(occurredAtUtc, "usage_flush", cancellationToken);
    }

    /// <summary>
    /// The reason names the engine tick ("usage_flush", or "shutdown_flush" when stopping, which
    /// saves the engine state at once). Actions due at shutdown are left to the next start.
    /// </summary>
    public async Task FlushActiveUsageAsync(DateTimeOffset occurredAtUtc, string reason, CancellationToken cancellationToken)
    {
        var result = await _policyCoreHost.TickAsync(reason, occurredAtUtc, cancellationToken);
        if (reason != "shutdown_flush")
        {
            await ExecuteActionsAsync(result.Actions, occurredAtUtc, launched: false, cancellationToken);
        }
    }

    public async Task<ForegroundObservationResult> HandleCompanionForegroundChangedAsync(
        string subjectSid,
        int? foregroundProcessId,
        IReadOnlyList<CompanionWindowState>? windowStates,
        TimeSpan? idleFor,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        var idle = idleFor is { } idleDuration && idleDuration >= _idleThreshold;
        await ReportForegroundAsync(subjectSid, foregroundProcessId, idle, occurredAtUtc, "foreground_sensor", cancellationToken);
        if (windowStates is not null)
        {
            _groupVisibility.RecordWindowStates(subjectSid, windowStates, occurredAtUtc);
            await ReportGroupVisibilityAsync(subjectSid, occurredAtUtc, cancellationToken);
        }

        return new ForegroundObservationResult(true, idle ? "Foreground recorded; the user is idle." : "Foreground recorded.");
    }

    /// <summary>
    /// A navigation: the visited sites start counting and other open sites keep counting.
    /// </summary>
    public Task<List<CompanionWebVerdict>> HandleWebVisitsAsync(
        string userSid,
        IReadOnlyList<CompanionWebVisit> visits,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        return HandleWebAsync(userSid, visits, keepOtherWebSessions: true, "web_visit", occurredAtUtc, cancellationToken);
    }

    /// <summary>
    /// The sites in use right now; any other site stops counting, so an empty list ends all.
    /// </summary>
    public Task<List<CompanionWebVerdict>> HandleWebActivityAsync(
        string userSid,
        IReadOnlyList<CompanionWebVisit> visits,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        return HandleWebAsync(userSid, visits, keepOtherWebSessions: false, "web_activity", occurredAtUtc, cancellationToken);
    }

    /// <summary>
    /// A browser extension's hello or heartbeat arms or refreshes its (user, browser) pair; the
    /// service's own receipt time counts, not the time the extension reports.
    /// </summary>
    public async Task HandleWebGuardLivenessAsync(
        string userSid,
        CompanionWebGuardLiveness liveness,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        var edge = await _webGuardLivenessStore.RecordBeatAsync(
            userSid,
            liveness.Browser,
            liveness.ExtensionVersion,
            occurredAtUtc,
            _webGuardGrace,
            cancellationToken);
        if (edge != WebGuardLivenessEdge.None)
        {
            await _diagnostics.WriteAsync("webguard_liveness_edge", new
            {
                userSid,
                browser = liveness.Browser,
                kind = liveness.Kind,
                extensionVersion = liveness.ExtensionVersion,
                edge = edge.ToString()
            }, cancellationToken);
        }
    }

    public Task HandleWebVerdictResultAsync(
        string userSid,
        CompanionWebVerdictResult result,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        return _diagnostics.WriteAsync("web_verdict_result", new
        {
            userSid,
            decisionId = result.DecisionId,
            host = result.Host,
            action = result.Action,
            outcome = result.Outcome,
            surface = result.Surface,
            reason = result.Reason,
            browser = result.Browser,
            receivedAtUtc = occurredAtUtc
        }, cancellationToken);
    }

    /// <summary>
    /// Runs the child execution guard on one process of a child. True when the process was blocked
    /// (and closed), so it is not reported to the engine. A parent's approval of the app lifts a
    /// block.
    /// </summary>
    private async Task<bool> GuardAsync(LoadedPolicySet loaded, ProcessSnapshot process, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        var isWatched = loaded.Snapshot.IsMonitoredProcess(process);
        var decision = _enableChildExecutionGuard
            ? _childExecutionGuard.Evaluate(
                process.AppName,
                process.ExecutablePath,
                isWatched,
                loaded.Snapshot.GetEffectivePoliciesForUser(process.UserSid).SelectMany(policy => policy.AllowedPathPrefixes))
            : ChildExecutionGuardDecision.Allow(process.ExecutablePath, "guard_disabled");
        var approved = _approvedAppStore.IsApproved(process.UserSid, process.AppName, process.ExecutablePath, nowUtc);
        if (!decision.IsBlocked || approved)
        {
            // Programs outside the trusted roots that no policy covers are offered for approval.
            if (!isWatched && !approved && !AppOriginClassifier.IsTrusted(AppOriginClassifier.OriginClassFor(process.ExecutablePath)))
            {
                _unknownAppCandidateStore.Record(process.UserSid, process.AppName, process.ExecutablePath, process.PackageName, process.DesktopId, false, null, nowUtc);
            }

            return false;
        }

        var terminated = await _processEnforcer.TerminateAsync(process.ProcessId, process.AppName, process.UserSid, decision.ReasonCode, cancellationToken);
        _unknownAppCandidateStore.Record(process.UserSid, process.AppName, process.ExecutablePath, process.PackageName, process.DesktopId, true, decision.ReasonCode, nowUtc);
        await _diagnostics.WriteAsync("child_execution_blocked", new
        {
            userSid = process.UserSid,
            processId = process.ProcessId,
            appName = process.AppName,
            path = decision.NormalizedPath,
            reasonCode = decision.ReasonCode,
            terminated
        }, cancellationToken);

        if (NoticeDue($"{process.UserSid}|guard|{process.AppName}|{decision.NormalizedPath}", nowUtc))
        {
            await _notificationPublisher.PublishChildExecutionBlockedAsync(process.UserSid, process.AppName, decision.NormalizedPath, decision.Message, cancellationToken);
            EnqueueNotice(process.UserSid, "child_execution_blocked", process.AppName, decision.ReasonCode, decision.NormalizedPath, null, decision.Message, string.Empty, nowUtc);
        }

        return true;
    }

    private async Task ReportForegroundAsync(string subjectSid, int? processId, bool idle, DateTimeOffset occurredAtUtc, string source, CancellationToken cancellationToken)
    {
        var result = await _policyCoreHost.SubmitEventAsync("foreground_app_changed", source, occurredAtUtc, new PolicyCoreForegroundAppChangedPayload
        {
            Platform = Platform,
            SubjectPlatformId = subjectSid,
            ProcessId = processId
        }, cancellationToken);
        await ExecuteActionsAsync(result.Actions, occurredAtUtc, launched: false, cancellationToken);

        // An idle user sends no activity, so the engine counts the time as idle.
        if (!idle)
        {
            result = await _policyCoreHost.SubmitEventAsync("session_activity", source, occurredAtUtc, new PolicyCoreSessionActivityPayload
            {
                Platform = Platform,
                SubjectPlatformId = subjectSid
            }, cancellationToken);
            await ExecuteActionsAsync(result.Actions, occurredAtUtc, launched: false, cancellationToken);
        }
    }

    /// <summary>
    /// Tells the engine when all of an app's windows got minimized or one came back; unchanged
    /// visibility is not reported again.
    /// </summary>
    private async Task ReportGroupVisibilityAsync(string subjectSid, DateTimeOffset occurredAtUtc, CancellationToken cancellationToken)
    {
        var status = await _policyCoreHost.QueryStatusAsync(subjectSid, occurredAtUtc, true, cancellationToken);
        foreach (var target in status.Targets.Where(target => target.TargetKind is "app" or "group" && target.ActiveRuntimeIds.Count > 0))
        {
            var visible = _groupVisibility.IsGroupVisible(subjectSid, target.ActiveRuntimeIds, occurredAtUtc);
            var key = $"{subjectSid}|{target.TrackingKey}";
            lock (_lastVisibilityByKey)
            {
                if (_lastVisibilityByKey.TryGetValue(key, out var last) && last == visible)
                {
                    continue;
                }

                _lastVisibilityByKey[key] = visible;
            }

            var result = await _policyCoreHost.SubmitEventAsync("group_visibility", "foreground_sensor", occurredAtUtc, new PolicyCoreGroupVisibilityPayload
            {
                Platform = Platform,
                SubjectPlatformId = subjectSid,
                TrackingKey = target.TrackingKey,
                Visible = visible
            }, cancellationToken);
            await ExecuteActionsAsync(result.Actions, occurredAtUtc, launched: false, cancellationToken);
        }
    }

    /// <summary>
    /// Reports the sites to the engine as observations of the browser, then answers each visit to a
    /// watched site: "block" when its limit or schedule blocks it, else "allow" with the time left.
    /// Sites no policy watches get no verdict.
    /// </summary>
    private async Task<List<CompanionWebVerdict>> HandleWebAsync(
        string userSid,
        IReadOnlyList<CompanionWebVisit> visits,
        bool keepOtherWebSessions,
        string source,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        var sites = visits.Where(visit => !string.IsNullOrWhiteSpace(visit.Host)).ToList();
        var result = await _policyCoreHost.SubmitEventAsync("process_snapshot_batch", source, occurredAtUtc, new PolicyCoreProcessSnapshotBatchPayload
        {
            Scope = "web",
            Observations = sites.Select(visit => new PolicyCoreProcessObservationPayload
            {
                Platform = Platform,
                SubjectPlatformId = userSid,
                ProcessId = 0,
                RawProcessName = BrowserProcessName(visit.Browser),
                PathPresent = false,
                IsTrustedLocation = false,
                WebDomain = SiteDomain(visit),
                WebUrl = visit.Host.Trim().ToLowerInvariant(),
                KeepOtherWebSessions = keepOtherWebSessions
            }).ToList()
        }, cancellationToken);
        await ExecuteActionsAsync(result.Actions, occurredAtUtc, launched: false, cancellationToken);
        if (sites.Count == 0)
        {
            return [];
        }

        var webTargets = (await _policyCoreHost.QueryStatusAsync(userSid, occurredAtUtc, false, cancellationToken)).Targets
            .Where(target => target.TargetKind.Equals("web", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var verdicts = new List<CompanionWebVerdict>();
        foreach (var visit in sites)
        {
            var domain = SiteDomain(visit);
            var target = webTargets.FirstOrDefault(candidate => WebKeyMatches(candidate.TrackingKey, domain));
            if (target is null)
            {
                continue;
            }

            var blocked = target.State.StartsWith("blocked", StringComparison.OrdinalIgnoreCase);
            verdicts.Add(new CompanionWebVerdict
            {
                Host = visit.Host.Trim().ToLowerInvariant(),
                TrackingKey = target.TrackingKey,
                Action = blocked ? "block" : "allow",
                RemainingSeconds = target.DailyLimitSeconds > 0 ? Math.Max(0, target.RemainingSeconds) : null,
                Message = blocked ? $"{target.DisplayName} is blocked for now." : string.Empty,
                DecisionId = Guid.NewGuid().ToString("N")
            });
        }

        return verdicts;
    }

    /// <summary>
    /// Carries out the engine's actions: a notification kind becomes a notice to the child, and
    /// listed processes are closed. launched marks actions answering a process start, which count
    /// toward relaunch spam.
    /// </summary>
    private async Task ExecuteActionsAsync(IReadOnlyList<PolicyCoreActionRequest> actions, DateTimeOffset nowUtc, bool launched, CancellationToken cancellationToken)
    {
        foreach (var action in actions)
        {
            if (string.IsNullOrWhiteSpace(action.SubjectPlatformId))
            {
                continue;
            }

            await _diagnostics.WriteAsync("policy_action", new
            {
                actionId = action.ActionId,
                actionType = action.ActionType,
                subject = action.SubjectPlatformId,
                trackingKey = action.TrackingKey,
                reasonCode = action.ReasonCode,
                notificationKind = action.NotificationKind,
                remainingSeconds = action.RemainingSeconds,
                processIds = action.ProcessIds
            }, cancellationToken);

            if (!string.IsNullOrWhiteSpace(action.NotificationKind))
            {
                await NotifyAsync(action, nowUtc, cancellationToken);
            }

            if (action.ProcessIds.Count > 0)
            {
                await CloseProcessesAsync(action, nowUtc, launched, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Warnings are deduplicated by the engine itself; any other notice for the same target is
    /// repeated at most once per BlockedNotificationCooldownSeconds.
    /// </summary>
    private async Task NotifyAsync(PolicyCoreActionRequest action, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        var kind = action.NotificationKind!.Trim().ToLowerInvariant();
        var userSid = action.SubjectPlatformId;
        var appName = string.IsNullOrWhiteSpace(action.DisplayName) ? action.TrackingKey : action.DisplayName;
        var path = action.NormalizedPath ?? string.Empty;
        if (kind != "warning" && !NoticeDue($"{userSid}|{action.TrackingKey}|{kind}|{path}", nowUtc))
        {
            return;
        }

        switch (kind)
        {
            case "warning":
                await _notificationPublisher.PublishWarningAsync(userSid, appName, action.TrackingKey, TimeSpan.FromSeconds(Math.Max(0, action.RemainingSeconds ?? 0)), cancellationToken);
                break;
            case "path_blocked":
                await _notificationPublisher.PublishPathBlockedAsync(userSid, appName, action.TrackingKey, path, cancellationToken);
                // The child may then ask the parent to allow this path.
                await _pathPermissionRequestStore.RecordBlockedPathAsync(userSid, action.TrackingKey, appName, path, nowUtc, cancellationToken);
                break;
            default:
                await _notificationPublisher.PublishBlockedAsync(userSid, appName, action.TrackingKey, cancellationToken);
                break;
        }

        EnqueueNotice(userSid, kind, appName, action.TrackingKey, path, action.RemainingSeconds, action.Message ?? string.Empty, action.ActionId, nowUtc);
        // The notice needs the companion running in the child's session to be seen.
        if (_processInspector.TryGetSessionId(userSid, out var sessionId))
        {
            await _keeperEMLauncher.EnsureRunningAsync(userSid, sessionId, "notify:" + kind, cancellationToken);
        }
    }

    /// <summary>
    /// Each process goes through the soft-termination gate: inside its grace the companion is asked
    /// to close it, after the grace (or for a reason with no grace) it is terminated. A child that
    /// keeps relaunching the app past RelaunchSpamEscalationThreshold loses the grace.
    /// </summary>
    private async Task CloseProcessesAsync(PolicyCoreActionRequest action, DateTimeOffset nowUtc, bool launched, CancellationToken cancellationToken)
    {
        var userSid = action.SubjectPlatformId;
        var appName = string.IsNullOrWhiteSpace(action.DisplayName) ? action.TrackingKey : action.DisplayName;
        var escalated = launched && _relaunchSpamTracker.Record($"{userSid}|{action.TrackingKey}", nowUtc).IsEscalated;
        foreach (var processId in action.ProcessIds.Distinct())
        {
            var evaluation = escalated
                ? new SoftTerminationEvaluation(SoftTerminationDecision.TerminateImmediately, TimeSpan.Zero, default)
                : _softTerminationGate.Evaluate($"{userSid}|{action.TrackingKey}|{processId}", action.ReasonCode, nowUtc);
            switch (evaluation.Decision)
            {
                case SoftTerminationDecision.Scheduled:
                    _processCloseStore.Enqueue(userSid, new CompanionProcessCloseCommand
                    {
                        CommandId = $"{action.ActionId}:{processId}",
                        TrackingKey = action.TrackingKey,
                        ProcessId = processId,
                        GraceSeconds = (int)Math.Ceiling(evaluation.Remaining.TotalSeconds)
                    });
                    break;
                case SoftTerminationDecision.Pending:
                    break;
                default:
                    var terminated = await _processEnforcer.TerminateAsync(processId, appName, userSid, action.ReasonCode, cancellationToken);
                    if (terminated)
                    {
                        await _policyCoreHost.SubmitEventAsync("process_stopped", "enforcement", nowUtc, new PolicyCoreProcessStoppedPayload
                        {
                            Platform = Platform,
                            SubjectPlatformId = userSid,
                            ProcessId = processId
                        }, cancellationToken);
                    }

                    await _diagnostics.WriteAsync("process_terminated", new
                    {
                        userSid,
                        processId,
                        trackingKey = action.TrackingKey,
                        reasonCode = action.ReasonCode,
                        decision = evaluation.Decision.ToString(),
                        relaunchSpam = escalated,
                        terminated
                    }, cancellationToken);
                    break;
            }
        }
    }

    private void EnqueueNotice(string userSid, string kind, string appName, string trackingKey, string executablePath, int? remainingSeconds, string message, string requestId, DateTimeOffset nowUtc)
    {
        _notificationStore.Enqueue(new CompanionNotification
        {
            UserSid = userSid,
            Kind = kind,
            AppName = appName,
            TrackingKey = trackingKey,
            ExecutablePath = executablePath,
            RemainingSeconds = remainingSeconds,
            Message = message,
            RequestId = requestId,
            CreatedAtUtc = nowUtc
        });
    }

    private bool NoticeDue(string key, DateTimeOffset nowUtc)
    {
        lock (_lastNoticeByKey)
        {
            if (_lastNoticeByKey.TryGetValue(key, out var last) && nowUtc - last < _noticeCooldown)
            {
                return false;
            }

            _lastNoticeByKey[key] = nowUtc;
            return true;
        }
    }

    /// <summary>
    /// A child is a user the policy binds or gives rules, or one configured for the execution
    /// guard.
    /// </summary>
    private bool IsChild(string userSid, LoadedPolicySet loaded)
    {
        return !string.IsNullOrWhiteSpace(userSid)
            && (loaded.Document.ChildSids().Contains(userSid, StringComparer.OrdinalIgnoreCase)
                || _childExecutionGuard.GetConfiguredGuardUserSids().Contains(userSid));
    }

    private static PolicyCoreProcessObservationPayload ToObservation(LoadedPolicySet loaded, ProcessSnapshot process)
    {
        var origin = AppOriginClassifier.OriginClassFor(process.ExecutablePath);
        var path = AppPolicy.NormalizeExecutablePath(process.ExecutablePath);
        return new PolicyCoreProcessObservationPayload
        {
            DeviceId = loaded.Document.DeviceId,
            Platform = Platform,
            SubjectPlatformId = process.UserSid,
            ProcessId = process.ProcessId,
            ProcessStartedAtUtc = process.CreationUtc,
            RawProcessName = process.AppName,
            PackageName = process.PackageName,
            DesktopId = process.DesktopId,
            NormalizedPath = path.Length == 0 ? null : path,
            PathPresent = path.Length > 0,
            IsTrustedLocation = AppOriginClassifier.IsTrusted(origin),
            IsOsComponent = origin == "windows"
        };
    }

    /// <summary>
    /// The browser family as its process name ("edge" is msedge.exe), so web time counts against
    /// the browser too.
    /// </summary>
    private static string BrowserProcessName(string browser)
    {
        var family = (browser ?? string.Empty).Trim().ToLowerInvariant();
        return WebGuardSupervisionRules.SupervisedBrowserByProcessName
            .FirstOrDefault(pair => pair.Value == family).Key
            ?? AppPolicy.NormalizeAppName(family.Length == 0 ? "browser" : family);
    }

    private static string SiteDomain(CompanionWebVisit visit)
    {
        return (string.IsNullOrWhiteSpace(visit.RegistrableDomain) ? visit.Host : visit.RegistrableDomain).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// A web key ("example.com" or "web:example.com") matches the site and its subdomains.
    /// </summary>
    private static bool WebKeyMatches(string trackingKey, string domain)
    {
        var key = AppPolicy.NormalizeTrackingKey(trackingKey).ToLowerInvariant();
        key = key.StartsWith("web:", StringComparison.Ordinal) ? key[4..] : key;
        return key.Length > 0 && (domain == key || domain.EndsWith("." + key, StringComparison.Ordinal));
    }
}
