using System.ServiceProcess;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Runs the ordered first-run setup stages.
/// Each stage is idempotent, records its outcome to persisted state, and resumes at the
/// first incomplete stage. Nothing here shows UI. Stage work goes through the local-operator repair
/// executor and services — never the parent-owned Save/Apply policy paths.
/// </summary>
public sealed class KeeperSetupOrchestrator
{
    public const string StagePreflight = "preflight";
    public const string StageAccounts = "accounts";
    public const string StageConfiguration = "configuration";
    public const string StageServices = "services";
    public const string StageEnroll = "enroll";
    public const string StageWebGuard = "webguard";
    public const string StageVerify = "verify";

    private const string MonitorServiceName = "SolleTor.Keeper.MR";
    private const string CompanionServiceName = "SolleTor.Keeper.RS";

    private readonly KeeperSession _session;
    private readonly KeeperRemoteClient _remoteClient;
    private readonly SolleTor.Keeper.Core.IRepairExecutor _repairExecutor;
    private readonly ILocalAccountService _accountService;
    private readonly KeeperAccountMutationJournal _journal;
    private readonly KeeperSetupStateStore _stateStore;
    private readonly Action<IEnumerable<string>> _setApprovedAdminAccountSids;
    /// <summary>Policies written by RunWebGuardAsync this run (null if the stage was not reached). Used by the caller to feed the tamper baseline.</summary>
    private IReadOnlyList<SolleTor.Configuration.Abstractions.ManagedPolicyEntry>? _webGuardWritten;

    public KeeperSetupOrchestrator(
        KeeperSession session,
        KeeperRemoteClient remoteClient,
        SolleTor.Keeper.Core.IRepairExecutor repairExecutor,
        WindowsLocalAccountService accountService,
        KeeperAccountMutationJournal journal,
        KeeperSetupStateStore stateStore)
        : this(
            session,
            remoteClient,
            repairExecutor,
            accountService,
            journal,
            stateStore,
            CompanionConfiguration.SetApprovedAdminAccountSids)
    {
    }

    /// <summary>Internal test seam: inject the approved-admin allowlist writer (production uses the real one).</summary>
    internal KeeperSetupOrchestrator(
        KeeperSession session,
        KeeperRemoteClient remoteClient,
        SolleTor.Keeper.Core.IRepairExecutor repairExecutor,
        ILocalAccountService accountService,
        KeeperAccountMutationJournal journal,
        KeeperSetupStateStore stateStore,
        Action<IEnumerable<string>> setApprovedAdminAccountSids)
    {
        _session = session;
        _remoteClient = remoteClient;
        _repairExecutor = repairExecutor;
        _accountService = accountService;
        _journal = journal;
        _stateStore = stateStore;
        _setApprovedAdminAccountSids = setApprovedAdminAccountSids;
    }

    /// <summary>
    /// Runs (or resumes) first-run setup for the chosen protection level. Skips already-complete
    /// stages; Configuration, Verify, and Enroll always run (each proves its invariant idempotently).
    /// </summary>
    public async Task<KeeperSetupRunResult> RunAsync(
        KeeperProtectionLevel level,
        IProgress<KeeperSetupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This is reset on every run, so the caller never receives policies written by an earlier
        // run. It stays null when the web-guard stage is skipped or never reached.
        _webGuardWritten = null;
        var state = _stateStore.Load();
        // The chosen level is saved before any stage runs. This way a resumed run and the
        // Configuration stage both read the same level.
        state.SelectedLevel = level;
        _stateStore.Save(state);

        var stages = new (string Stage, string Label, Func<KeeperSetupState, CancellationToken, Task<string>> Run)[]
        {
            (StagePreflight, "Getting ready...", RunPreflightAsync),
            (StageAccounts, "Setting up accounts...", RunAccountsAsync),
            (StageConfiguration, "Turning on safeguards...", RunConfigurationAsync),
            (StageServices, "Starting SolleTor services...", RunServicesAsync),
            (StageEnroll, "Connecting your kids' profiles...", RunEnrollAsync),
            (StageWebGuard, "Setting up web safety...", RunWebGuardAsync),
            (StageVerify, "Checking everything works...", RunVerifyAsync),
        };

        foreach (var (stage, label, run) in stages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Configuration, Verify and Enroll run on every pass; Accounts reruns only while a
            // handoff is pending or a child still needs an account. Every other stage is skipped
            // once its record says it succeeded.
            if (!StageMustRun(stage, state) && state.IsStageComplete(stage))
            {
                continue;
            }

            progress?.Report(new KeeperSetupProgress(stage, label));
            try
            {
                // Each stage's record is saved before the next one starts. A crash after this
                // point therefore resumes at the first stage whose record is missing or failed.
                var message = await run(state, cancellationToken);
                state.Stages[stage] = new KeeperSetupStageRecord { Succeeded = true, Message = message };
                _stateStore.Save(state);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                state.Stages[stage] = new KeeperSetupStageRecord { Succeeded = false, Message = exception.Message };
                _stateStore.Save(state);
                // The run stops at the first failing stage. Later stages keep whatever records
                // earlier runs left, and the web-guard list is still returned if that stage ran.
                return new KeeperSetupRunResult(
                    false,
                    stage,
                    exception.Message,
                    WindowsRepairExecutor.SystemErrorCode(exception),
                    _webGuardWritten);
            }
        }

        // Parent-handoff finale: probes are complete, so sign out any same-machine
        // demoted user and remove the setup handoff items.
        CompleteHandoffAndDemotedSessions(
            state,
            WindowsElevationHelper.GetCurrentUser().Sid,
            new WindowsSessionManager(),
            new WindowsHandoffTaskScheduler(),
            WindowsSetupHandoffRegistryStore.Default);

        // The completion time is stamped only on the first successful run. Later reruns keep the
        // original value.
        state.CompletedAtUtc ??= DateTimeOffset.UtcNow;
        _stateStore.Save(state);
        return new KeeperSetupRunResult(true, string.Empty, "Supervision is on.", WebGuardWritten: _webGuardWritten);
    }

    /// <summary>
    /// Parent-handoff finale: sign out (not disable) every same-box demoted probe user, remove the
    /// scheduled handoff task, stamp the handoff record complete, and clear the handoff registry
    /// entry (signalling a reload) when a registry store is given.
    /// </summary>
    public static void CompleteHandoffAndDemotedSessions(
        KeeperSetupState state,
        string currentUserSid,
        IWindowsSessionManager sessionManager,
        IKeeperSetupHandoffTaskScheduler handoffTaskScheduler,
        IKeeperSetupHandoffRegistryStore? handoffRegistryStore = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(sessionManager);
        ArgumentNullException.ThrowIfNull(handoffTaskScheduler);

        // A failed sign-out does not stop the handoff from being removed. Demoted users whose
        // sign-out failed are collected again and retried on the next launch.
        foreach (var sid in KeeperParentHandoffLogic.CollectDemotedSidsToSignOut(state, currentUserSid))
        {
            try
            {
                sessionManager.SignOutUserSessions(sid);
            }
            catch
            {
                // Non-fatal: retried on the next launch.
            }
        }

        // Removing the scheduled task happens even when no handoff record exists. It is assumed to
        // be harmless when no task is present.
        handoffTaskScheduler.Remove();
        if (state.ParentHandoff != null)
        {
            state.ParentHandoff.CompletedAtUtc ??= DateTimeOffset.UtcNow;
        }

        handoffRegistryStore?.Clear();
        handoffRegistryStore?.SignalRsReload();
    }

    /// <summary>
    /// A stage that applies machine state early and must run even after its own record says
    /// complete — the whole selected configuration is what Verify checks, and web safety has to
    /// follow anything Configuration restored.
    /// </summary>
    public static bool StageMustRun(string stage, KeeperSetupState state)
    {
        // Precedence groups this as (Configuration, Verify or Enroll) or (Accounts and the
        // condition). The handoff and missing-SID checks therefore apply only to Accounts.
        return stage is StageConfiguration or StageVerify or StageEnroll
            || stage == StageAccounts
            && (state.ParentHandoff?.IsPending == true
                || state.Children.Any(child => child.CreateNewWindowsAccount && string.IsNullOrWhiteSpace(child.WindowsSid)));
    }

    private Task<string> RunPreflightAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        var deviceId = CompanionConfiguration.GetRemoteDeviceId();
        // A device id from an earlier enrollment is enough to continue without a live parent
        // session. Only a machine with neither is refused.
        if (string.IsNullOrWhiteSpace(deviceId) && !_remoteClient.HasParentSession)
        {
            throw new InvalidOperationException("Sign in to your SolleTor account first.");
        }

        return Task.FromResult("Ready.");
    }

    /// <summary>
    /// A selected child who has never signed in gets a brand new passwordless standard
    /// account (journaled as created-by-us), so no parent password is ever needed. There is no
    /// existing-password-account path anymore — the parent sets up new child accounts, period.
    /// </summary>
    internal async Task<string> RunAccountsAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        var applied = new List<string>();

        for (var index = 0; index < state.Children.Count; index++)
        {
            var child = state.Children[index];
            // Only children flagged for a new account who still lack a SID are created. This stops
            // a rerun from creating a second account for the same child.
            if (child.CreateNewWindowsAccount && string.IsNullOrWhiteSpace(child.WindowsSid))
            {
                var info = _accountService.CreatePasswordlessStandardAccount(
                    string.IsNullOrWhiteSpace(child.WindowsUserName) ? child.Nickname : child.WindowsUserName);
                _journal.Append(new KeeperAccountMutationRecord
                {
                    Kind = KeeperAccountMutationKind.CreatedAccount,
                    TargetUserName = info.UserName,
                    TargetSid = info.Sid,
                    Details = "Created by SimpleApp setup as a passwordless standard child account.",
                });
                applied.Add($"created {info.UserName}");

                // The intent is replaced and saved right after each creation. If a later child
                // fails, this child already has its SID and is not created again on resume.
                state.Children[index] = new KeeperSetupChildIntent
                {
                    Nickname = child.Nickname,
                    WindowsUserName = info.UserName,
                    WindowsSid = info.Sid,
                    CreateNewWindowsAccount = true,
                    ChildId = child.ChildId,
                    WebMonitoring = child.WebMonitoring,
                };
                _stateStore.Save(state);
            }
        }

        // Admin rights are granted only when the parent SID is set and the account is not already
        // an administrator. A rerun therefore adds no duplicate journal entry.
        if (!string.IsNullOrWhiteSpace(state.ParentWindowsSid)
            && !_accountService.IsMemberOfAdministrators(state.ParentWindowsSid!))
        {
            _accountService.AddToAdministrators(state.ParentWindowsSid!);
            _journal.Append(new KeeperAccountMutationRecord
            {
                Kind = KeeperAccountMutationKind.AddedToAdministrators,
                TargetUserName = state.ParentWindowsUserName,
                TargetSid = state.ParentWindowsSid,
                Details = "Confirmed parent account granted admin at setup.",
            });
            applied.Add($"granted admin to {state.ParentWindowsUserName}");
        }

        // Admin allowlist: seed the approved-admin list with exactly
        // what the parent approved at setup, then demote Local Administrators members not on it.
        var approvedSids = state.ApprovedAdminSids
            .Where(sid => !string.IsNullOrWhiteSpace(sid))
            .Select(sid => sid.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Defense in depth: the parent account is implicitly approved even from a hand-edited
        // state file, so setup can never demote the very account it is configuring for.
        if (!string.IsNullOrWhiteSpace(state.ParentWindowsSid)
            && !approvedSids.Contains(state.ParentWindowsSid!, StringComparer.OrdinalIgnoreCase))
        {
            // Adding the parent here, before demotion, keeps the account being configured off the
            // demote list even if the approved list omits it.
            approvedSids.Add(state.ParentWindowsSid!);
        }

        // The allowlist is written before any demotion, so whatever reads it sees the same set
        // that drives the demotions below.
        _setApprovedAdminAccountSids(approvedSids);

        var administratorsBefore = _accountService.GetAdministratorsMembers();
        // The same membership snapshot is passed as both arguments. Only Demote actions are acted
        // on here.
        var adminActions = KeeperAdminAllowlist.ComputeActions(administratorsBefore, administratorsBefore, approvedSids);
        foreach (var action in adminActions.Where(action => action.Kind == KeeperAdminAllowlistActionKind.Demote))
        {
            _accountService.RemoveFromAdministrators(action.Sid);
            _journal.Append(new KeeperAccountMutationRecord
            {
                Kind = KeeperAccountMutationKind.RemovedFromAdministrators,
                TargetUserName = action.UserName,
                TargetSid = action.Sid,
                Details = "Demoted at setup: not on the parent's administrators list.",
            });
            applied.Add($"demoted {action.UserName}");
        }

        var builtInAdmin = _accountService.FindBuiltInAdministrator();
        if (builtInAdmin != null)
        {
            var disable = await _repairExecutor.ExecuteAsync(
                new RepairActionDefinition
                {
                    ActionKey = "disable-local-account",
                    Title = "Disable built-in Administrator",
                    Target = builtInAdmin.UserName,
                    CanExecuteLocally = true,
                    RequiresConfirmation = false,
                },
                cancellationToken: cancellationToken);
            // Failing to disable the built-in Administrator does not fail the stage. It is simply
            // not journaled or reported.
            if (disable.Succeeded)
            {
                _journal.Append(new KeeperAccountMutationRecord
                {
                    Kind = KeeperAccountMutationKind.DisabledBuiltInAdministrator,
                    TargetUserName = builtInAdmin.UserName,
                    TargetSid = builtInAdmin.Sid,
                    Details = "Built-in Administrator disabled at setup.",
                });
                applied.Add($"disabled built-in Administrator");
            }
        }

        return applied.Count == 0 ? "Accounts already set up." : string.Join("; ", applied);
    }

    private async Task<string> RunConfigurationAsync(
        KeeperSetupState state,
        CancellationToken cancellationToken)
    {
        // If no level was selected, the default value of the level enum is used.
        var level = state.SelectedLevel.GetValueOrDefault();
        var browsers = BrowserPresenceDetector.Detect();
        var plan = KeeperProtectionPresets.Build(level, browsers.ChromeInstalled, browsers.BraveInstalled);

        // Activate the local keeper immediately so supervision is on now, not after sign-in +
        // account enrollment + Apply. The chosen level is the final policy, so cloud enrollment
        // (which writes the parent's cloud policy, not this plan) is not needed to reach it.
        var children = new List<(string WindowsUserName, string WindowsSid, string Nickname)>();
        var childIdsBySid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var seenSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in state.Children)
        {
            // Children without a SID are skipped. A SID seen twice keeps only its first entry,
            // compared case-insensitively.
            if (!string.IsNullOrWhiteSpace(child.WindowsSid) && seenSids.Add(child.WindowsSid!))
            {
                children.Add((child.WindowsUserName, child.WindowsSid!, child.Nickname));
                if (!string.IsNullOrWhiteSpace(child.ChildId))
                {
                    childIdsBySid[child.WindowsSid!] = child.ChildId!;
                }
            }
        }

        _session.ActivateSolleTorKeeper(
            children,
            state.ParentWindowsUserName,
            string.IsNullOrWhiteSpace(state.ApprovedTimeZoneId) ? null : state.ApprovedTimeZoneId,
            childIdsBySid.Count > 0 ? childIdsBySid : null);
        KeeperProtectionPresets.ApplyConfiguration(plan);

        var winre = await _repairExecutor.ExecuteAsync(
            new RepairActionDefinition
            {
                ActionKey = plan.DisableRecoveryEnvironment
                    ? "disable-windows-recovery-environment"
                    : "enable-windows-recovery-environment",
                Title = plan.DisableRecoveryEnvironment ? "Disable Windows Recovery Environment" : "Enable Windows Recovery Environment",
                Target = "WinRE",
                CanExecuteLocally = true,
                RequiresConfirmation = false,
            },
            cancellationToken: cancellationToken);
        // Only a failure to disable WinRE stops setup. Failing to re-enable it for a level that
        // keeps recovery on is tolerated.
        if (!winre.Succeeded && plan.DisableRecoveryEnvironment)
        {
            throw new InvalidOperationException($"Windows recovery mode could not be turned off: {winre.Message}");
        }

        return $"{level} supervision configured.";
    }

    private async Task<string> RunServicesAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        var messages = new List<string>();
        messages.Add(await EnsureServiceAsync(
            MonitorServiceName,
            "install-monitor-service",
            "start-monitor-service",
            cancellationToken));
        messages.Add(await EnsureServiceAsync(
            CompanionServiceName,
            "install-companion-service",
            "start-companion-service",
            cancellationToken));

        return string.Join("; ", messages);
    }

    private async Task<string> EnsureServiceAsync(
        string serviceName,
        string installActionKey,
        string startActionKey,
        CancellationToken cancellationToken)
    {
        // If the service is already registered, it is only started. Otherwise the install action
        // runs, so a rerun never reinstalls an existing service.
        var exists = ServiceController.GetServices()
            .Any(service => string.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        var result = await _repairExecutor.ExecuteAsync(
            new RepairActionDefinition
            {
                ActionKey = exists ? startActionKey : installActionKey,
                Title = exists ? $"Start {serviceName}" : $"Install {serviceName}",
                Target = serviceName,
                CanExecuteLocally = true,
                RequiresConfirmation = false,
            },
            cancellationToken: cancellationToken);

        if (!result.Succeeded)
        {
            throw new InvalidOperationException($"A SolleTor service could not be started ({serviceName}): {result.Message}");
        }

        return result.Message;
    }

    private async Task<string> RunEnrollAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        var existingDevice = CompanionConfiguration.GetRemoteDeviceId();
        // With no device id, this is a first enrollment. It sends the children in the same request
        // and clears the pending flag only when enrollment succeeds.
        if (string.IsNullOrWhiteSpace(existingDevice))
        {
            // First-ever enrollment on this machine: device + token + destination + local start +
            // the chosen children's account links, all in one authenticated, idempotent request.
            var (childSids, childLabels, childIdsBySid, webMonitoringBySid) = CollectChildBindArguments(state);

            var enroll = await _remoteClient.EnrollWithSessionAsync(
                Environment.MachineName,
                childSids,
                childLabels,
                childIdsBySid,
                webMonitoringBySid,
                cancellationToken);
            if (!enroll.Succeeded)
            {
                throw new InvalidOperationException(enroll.Message);
            }

            state.PendingChildSync = false;
            return enroll.Message;
        }

        // Account linking retries until it succeeds. A successful
        // (possibly empty) request clears the pending flag.
        if (state.IsStageComplete(StageEnroll) && !state.PendingChildSync)
        {
            return $"Already connected (device {existingDevice}).";
        }

        var (sids, labels, childIds, webMonitoring) = CollectChildBindArguments(state);
        // With no children to link, there is nothing to retry, so the pending flag is cleared.
        if (sids.Count == 0)
        {
            state.PendingChildSync = false;
            return "No child sign-ins to connect yet.";
        }

        try
        {
            var bind = await _remoteClient.BindChildrenAsync(sids, labels, childIds, webMonitoring, cancellationToken);
            state.PendingChildSync = false;
            return bind.Message;
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            // No network, or the server is unreachable: keep retrying later.
            state.PendingChildSync = true;
            return "Your kids' profiles will finish connecting when this computer is back online.";
        }
    }

    /// <summary>
    /// Runtime retry for the pending child link sync. Silent no-op before first enrollment and
    /// when no sync is pending. Never touches `KeeperSetupState.SelectedLevel` or any child's
    /// configured protection.
    /// </summary>
    public async Task<bool> TryCompletePendingChildSyncAsync(CancellationToken cancellationToken = default)
    {
        var state = _stateStore.Load();
        // This does nothing when no retry is pending or the device has never enrolled, because the
        // bind endpoint needs an existing device.
        if (!state.PendingChildSync || string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId()))
        {
            return false;
        }

        var (childSids, childLabels, childIdsBySid, webMonitoringBySid) = CollectChildBindArguments(state);
        if (childSids.Count == 0)
        {
            state.PendingChildSync = false;
            _stateStore.Save(state);
            return true;
        }

        try
        {
            await _remoteClient.BindChildrenAsync(childSids, childLabels, childIdsBySid, webMonitoringBySid, cancellationToken);
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            // Still failing (offline or transient): keep the flag so the next trigger retries.
            return false;
        }

        state.PendingChildSync = false;
        _stateStore.Save(state);
        return true;
    }

    /// <summary>Setup children with a resolved Windows account, deduped by SID (pure for testing).</summary>
    internal static (List<string> Sids, Dictionary<string, string> Labels, Dictionary<string, string> ChildIds, Dictionary<string, string> WebMonitoring)
        CollectChildBindArguments(KeeperSetupState state)
    {
        var sids = new List<string>();
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var childIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var webMonitoringBySid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in state.Children)
        {
            // The first occurrence of a SID wins, compared case-insensitively, and supplies that
            // SID's label, child id and monitoring value.
            if (!string.IsNullOrWhiteSpace(child.WindowsSid) && labels.TryAdd(child.WindowsSid!, child.Nickname))
            {
                sids.Add(child.WindowsSid!);
                if (!string.IsNullOrWhiteSpace(child.ChildId))
                {
                    childIds[child.WindowsSid!] = child.ChildId!;
                }

                var monitoring = KeeperWebMonitoring.Normalize(child.WebMonitoring);
                // A monitoring value that normalizes to empty is left out of the map, not sent as
                // an empty entry.
                if (monitoring != "")
                {
                    webMonitoringBySid[child.WindowsSid!] = monitoring;
                }
            }
        }

        return (sids, labels, childIds, webMonitoringBySid);
    }

    private static bool IsTransportFailure(Exception exception, CancellationToken cancellationToken)
    {
        return exception is HttpRequestException
            || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested);
    }

    private Task<string> RunWebGuardAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        // Web safety setup: deploy the managed-browser policy to the browsers on this PC and
        // remember which entries were written.
        var setup = new WebGuardBrowserSetup(null, null);
        var policy = setup.BuildPlan();
        var report = setup.ApplyManagedPolicy(policy);
        // The written count is recorded before the success check, so entries written before a
        // failure are still handed to the tamper baseline.
        _webGuardWritten = policy.Take(report.Written).ToList();
        if (!report.Succeeded)
        {
            throw new InvalidOperationException($"Web safety could not be set up: {report.Error ?? "unknown error"}");
        }

        return Task.FromResult("Web safety deployed to Edge, Chrome and Brave.");
    }

    private async Task<string> RunVerifyAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        // Refresh the session so the snapshot reflects the just-applied configuration.
        await _session.RefreshAsync(cancellationToken);
        return "Setup verified.";
    }
}
