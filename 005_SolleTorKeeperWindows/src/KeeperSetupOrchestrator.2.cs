/*
 * Runs a chosen protection setup as an ordered series of named stages and saves each stage's
 * outcome to the state store as it goes, so a later run can resume where the last one stopped.
 * RunAsync loads the stored state, records the level, and walks the stage table. Each stage gets
 * the same mutable state object and returns a status message; any exception other than
 * cancellation ends the run at that stage. Stages change the OS through the repair executor and
 * the account service, log account changes in the mutation journal, and enroll through the remote
 * client. A child bind that fails on the network is kept as a pending flag, which
 * TryCompletePendingChildSyncAsync can retry later.
 */
using System.Net.Http;
using System.ServiceProcess;
using SolleTor.Configuration.Abstractions;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Stage is one of the Stage* constants and StatusText is the user-facing line, reported just
/// before that stage runs.
/// </summary>
public sealed record KeeperSetupProgress(string Stage, string StatusText);

/// <summary>
/// On success FailedStage is empty and Message is a fixed text; on failure they hold the failing
/// stage name and its exception message.
/// </summary>
public sealed record KeeperSetupRunResult(bool Succeeded, string FailedStage, string Message);

/// <summary>
/// Executes the SimpleApp's chosen setup plan, in order. Every step goes through existing paths:
/// <see cref="KeeperSession.ActivateSolleTorKeeper"/> and
/// <see cref="KeeperProtectionPresets.ApplyConfiguration"/> for the SolleTor-native half,
/// <see cref="IRepairExecutor"/> for OS repairs and service install/start, and
/// <see cref="KeeperRemoteClient"/> for enroll.
/// </summary>
public sealed class KeeperSetupOrchestrator
{
    /// <summary>
    /// These names are also the keys of state.Stages, so renaming one makes a stored record for
    /// that stage unrecognised and the stage runs again.
    /// </summary>
    public const string StagePreflight = "preflight";
    public const string StageAccounts = "accounts";
    public const string StageConfiguration = "configuration";
    public const string StageServices = "services";
    public const string StageEnroll = "enroll";
    public const string StageWebGuard = "webguard";
    public const string StageVerify = "verify";

    /// <summary>
    /// Matched case-insensitively against installed services and also passed as the repair target.
    /// </summary>
    private const string MonitorServiceName = "SolleTor.Keeper.MR";
    private const string CompanionServiceName = "SolleTor.Keeper.RS";

    private readonly KeeperSession _session;
    private readonly KeeperRemoteClient _remoteClient;
    private readonly IRepairExecutor _repairExecutor;
    private readonly WindowsLocalAccountService _accountService;
    private readonly KeeperAccountMutationJournal _journal;
    private readonly KeeperSetupStateStore _stateStore;

    public KeeperSetupOrchestrator(
        KeeperSession session,
        KeeperRemoteClient remoteClient,
        IRepairExecutor repairExecutor,
        WindowsLocalAccountService accountService,
        KeeperAccountMutationJournal journal,
        KeeperSetupStateStore stateStore)
    {
        _session = session;
        _remoteClient = remoteClient;
        _repairExecutor = repairExecutor;
        _accountService = accountService;
        _journal = journal;
        _stateStore = stateStore;
    }

    /// <summary>
    /// Runs the full plan for <paramref name="level"/>, skipping any stage already recorded as
    /// complete in the state store. A <see cref="StageMustRun"/> stage always re-executes on
    /// resume regardless of its recorded status.
    /// </summary>
    public async Task<KeeperSetupRunResult> RunAsync(
        KeeperProtectionLevel level,
        IProgress<KeeperSetupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The level is saved before any stage runs, and RunConfigurationAsync later reads it back
        // from the state.
        var state = _stateStore.Load();
        state.SelectedLevel = level;
        _stateStore.Save(state);

        // Order matters: the accounts stage fills in the sid of each newly created child, and the
        // configuration and enroll stages only use children that have a sid.
        var stages = new (string Name, string StatusText, Func<KeeperSetupState, CancellationToken, Task<string>> Run)[]
        {
            (StagePreflight, "Getting ready...", RunPreflightAsync),
            (StageAccounts, "Setting up accounts...", RunAccountsAsync),
            (StageConfiguration, "Turning on safeguards...", RunConfigurationAsync),
            (StageServices, "Starting SolleTor services...", RunServicesAsync),
            (StageEnroll, "Connecting your kids' profiles...", RunEnrollAsync),
            (StageWebGuard, "Setting up web safety...", RunWebGuardAsync),
            (StageVerify, "Checking everything works...", RunVerifyAsync),
        };

        foreach (var (stage, statusText, run) in stages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A stage is skipped only when it is recorded as complete and StageMustRun does not
            // force it.
            if (!StageMustRun(stage, state) && state.IsStageComplete(stage))
            {
                continue;
            }

            progress?.Report(new KeeperSetupProgress(stage, statusText));
            try
            {
                // Stages may change the state they are given (child entries, PendingChildSync),
                // and those changes are saved together with the success record.
                var message = await run(state, cancellationToken);
                state.Stages[stage] = new KeeperSetupStageRecord { Succeeded = true, Message = message };
                _stateStore.Save(state);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The failure is saved before returning, so later stages are not attempted in this
                // run. Cancellation skips this catch and propagates without a record.
                state.Stages[stage] = new KeeperSetupStageRecord { Succeeded = false, Message = ex.Message };
                _stateStore.Save(state);
                return new KeeperSetupRunResult(false, stage, ex.Message);
            }
        }

        // ??= keeps the time of the first full completion when a resume runs the stages again.
        state.CompletedAtUtc ??= DateTimeOffset.UtcNow;
        _stateStore.Save(state);
        return new KeeperSetupRunResult(true, string.Empty, "Supervision is on.");
    }

    /// <summary>
    /// Stages that depend on a parent choice (configuration, enroll, verify) always re-run.
    /// The accounts stage re-runs while any child still waits for a new account to be created.
    /// </summary>
    public static bool StageMustRun(string stage, KeeperSetupState state)
    {
        // Example: on a resume where every stage is recorded complete and no child waits for an
        // account, only configuration, enroll and verify execute.
        if (stage == StageConfiguration || stage == StageVerify || stage == StageEnroll)
        {
            return true;
        }

        if (stage == StageAccounts)
        {
            // A child that asked for a new account but has no sid yet means the account was never
            // created, or the run stopped before its sid was saved.
            return state.Children.Any(child => child.CreateNewWindowsAccount && string.IsNullOrWhiteSpace(child.WindowsSid));
        }

        return false;
    }

    private Task<string> RunPreflightAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        // No paired device id and no signed-in parent session means there is nothing to enroll into.
        if (string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId()) && !_remoteClient.HasParentSession)
        {
            throw new InvalidOperationException("Sign in to your SolleTor account first.");
        }

        return Task.FromResult("Ready.");
    }

    private async Task<string> RunAccountsAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        var applied = new List<string>();

        // ToList takes a snapshot because the loop replaces entries of state.Children by index,
        // which would break a live enumeration.
        foreach (var child in state.Children.Where(child => child.CreateNewWindowsAccount).ToList())
        {
            // A sid means the account was already created on an earlier run, so it is not created
            // twice.
            if (!string.IsNullOrWhiteSpace(child.WindowsSid))
            {
                continue;
            }

            // The nickname is used as the account name when no Windows user name was given.
            var created = _accountService.CreatePasswordlessStandardAccount(
                string.IsNullOrWhiteSpace(child.WindowsUserName) ? child.Nickname : child.WindowsUserName);
            _journal.Append(new KeeperAccountMutationRecord
            {
                Kind = KeeperAccountMutationKind.CreatedAccount,
                TargetUserName = created.UserName,
                TargetSid = created.Sid,
                Details = "Created by SimpleApp setup as a passwordless standard child account.",
            });
            applied.Add($"created {created.UserName}");

            // The entry is replaced with a new object because the intent's properties are
            // init-only. It keeps the nickname and child id and adds the new name and sid.
            var index = state.Children.IndexOf(child);
            state.Children[index] = new KeeperSetupChildIntent
            {
                Nickname = child.Nickname,
                WindowsUserName = created.UserName,
                WindowsSid = created.Sid,
                CreateNewWindowsAccount = true,
                ChildId = child.ChildId,
            };
            // Saved after each account so that, if a later step fails, a resume does not create
            // this account again.
            _stateStore.Save(state);
        }

        // The parent is added to Administrators and journaled only when not already a member, so
        // reruns log nothing new.
        if (!string.IsNullOrWhiteSpace(state.ParentWindowsSid)
            && !_accountService.IsMemberOfAdministrators(state.ParentWindowsSid))
        {
            _accountService.AddToAdministrators(state.ParentWindowsSid);
            _journal.Append(new KeeperAccountMutationRecord
            {
                Kind = KeeperAccountMutationKind.AddedToAdministrators,
                TargetUserName = state.ParentWindowsUserName,
                TargetSid = state.ParentWindowsSid,
                Details = "Confirmed parent account granted admin at setup.",
            });
            applied.Add($"granted admin to {state.ParentWindowsUserName}");
        }

        // The approved list is cleaned up: blank entries are dropped, the rest are trimmed and
        // deduplicated ignoring case, and the parent sid is appended if missing. Example: [" x",
        // "X", ""] becomes ["x"], plus the parent sid.
        var approved = state.ApprovedAdminSids
            .Where(sid => !string.IsNullOrWhiteSpace(sid))
            .Select(sid => sid.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (!string.IsNullOrWhiteSpace(state.ParentWindowsSid) && !approved.Contains(state.ParentWindowsSid, StringComparer.OrdinalIgnoreCase))
        {
            approved.Add(state.ParentWindowsSid);
        }

        // The approved list is stored before any demotion happens.
        CompanionConfiguration.SetApprovedAdminAccountSids(approved);

        var administratorsMembers = _accountService.GetAdministratorsMembers();
        // Only demote actions are applied here; any other action kinds the allowlist computes are
        // ignored. Each demotion is journaled with the member's name.
        var demotionActions = KeeperAdminAllowlist.ComputeActions(administratorsMembers, administratorsMembers, approved)
            .Where(action => action.Kind == KeeperAdminAllowlistActionKind.Demote);
        foreach (var action in demotionActions)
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

        // The built-in Administrator is disabled through the repair executor. A failed attempt is
        // neither journaled nor fatal to the stage.
        var builtIn = _accountService.FindBuiltInAdministrator();
        if (builtIn is not null)
        {
            var result = await _repairExecutor.ExecuteAsync(new RepairActionDefinition
            {
                ActionKey = "disable-local-account",
                Title = "Disable built-in Administrator",
                Target = builtIn.UserName,
                CanExecuteLocally = true,
                RequiresConfirmation = false,
            }, progress: null, cancellationToken);
            if (result.Succeeded)
            {
                _journal.Append(new KeeperAccountMutationRecord
                {
                    Kind = KeeperAccountMutationKind.DisabledBuiltInAdministrator,
                    TargetUserName = builtIn.UserName,
                    TargetSid = builtIn.Sid,
                    Details = "Built-in Administrator disabled at setup.",
                });
                applied.Add("disabled built-in Administrator");
            }
        }

        // An empty list means every account step was already in place, which is the usual result
        // on a rerun.
        return applied.Count == 0 ? "Accounts already set up." : string.Join("; ", applied);
    }

    private async Task<string> RunConfigurationAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        // If no level was stored, the enum default is used; RunAsync stores the level first, so
        // the level is normally set.
        var level = state.SelectedLevel.GetValueOrDefault();
        var presence = BrowserPresenceDetector.Detect();
        // The plan depends on which of Chrome and Brave are detected as installed.
        var plan = KeeperProtectionPresets.Build(level, presence.ChromeInstalled, presence.BraveInstalled);

        var children = new List<(string Name, string Sid, string DisplayName)>();
        var childIdMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var seenSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in state.Children)
        {
            // Children without a sid are left out, and so is any repeat of a sid (ignoring case);
            // the first entry for a sid wins.
            if (string.IsNullOrWhiteSpace(child.WindowsSid) || !seenSids.Add(child.WindowsSid))
            {
                continue;
            }
            children.Add((child.WindowsUserName, child.WindowsSid, child.Nickname));
            if (!string.IsNullOrWhiteSpace(child.ChildId))
            {
                childIdMap[child.WindowsSid] = child.ChildId;
            }
        }

        // An empty time zone and an empty child id map are passed as null rather than as empty
        // values.
        _session.ActivateSolleTorKeeper(
            children,
            state.ParentWindowsUserName,
            string.IsNullOrWhiteSpace(state.ApprovedTimeZoneId) ? null : state.ApprovedTimeZoneId,
            childIdMap.Count > 0 ? childIdMap : null);

        KeeperProtectionPresets.ApplyConfiguration(plan);

        // The plan picks either the disable or the enable action, so WinRE is always set to match
        // the plan.
        var action = new RepairActionDefinition
        {
            ActionKey = plan.DisableRecoveryEnvironment ? "disable-windows-recovery-environment" : "enable-windows-recovery-environment",
            Title = plan.DisableRecoveryEnvironment ? "Disable Windows Recovery Environment" : "Enable Windows Recovery Environment",
            Target = "WinRE",
            CanExecuteLocally = true,
            RequiresConfirmation = false,
        };
        var winReResult = await _repairExecutor.ExecuteAsync(action, progress: null, cancellationToken);
        // Only a failed disable stops setup; a failed enable is ignored and the stage still
        // succeeds.
        if (!winReResult.Succeeded && plan.DisableRecoveryEnvironment)
        {
            throw new InvalidOperationException($"Windows recovery mode could not be turned off: {winReResult.Message}");
        }
        return $"{level} supervision configured.";
    }

    private async Task<string> RunServicesAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        var messages = new List<string>();
        // The monitor service comes first, and a failure there throws before the companion service
        // is tried.
        messages.Add(await EnsureServiceAsync(MonitorServiceName, "install-monitor-service", "start-monitor-service", cancellationToken));
        messages.Add(await EnsureServiceAsync(CompanionServiceName, "install-companion-service", "start-companion-service", cancellationToken));
        return string.Join("; ", messages);
    }

    private async Task<string> EnsureServiceAsync(
        string serviceName,
        string installActionKey,
        string startActionKey,
        CancellationToken cancellationToken)
    {
        // An existing service gets the start action and a missing one gets the install action; a
        // failed result from either fails the stage.
        var found = ServiceController.GetServices().Any(service => string.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        var action = new RepairActionDefinition
        {
            ActionKey = found ? startActionKey : installActionKey,
            Title = found ? $"Start {serviceName}" : $"Install {serviceName}",
            Target = serviceName,
            CanExecuteLocally = true,
            RequiresConfirmation = false,
        };
        var result = await _repairExecutor.ExecuteAsync(action, progress: null, cancellationToken);
        if (!result.Succeeded)
        {
            throw new InvalidOperationException($"A SolleTor service could not be started ({serviceName}): {result.Message}");
        }

        return result.Message;
    }

    /// <summary>
    /// Without a paired device id yet, performs the full enroll. Once the machine is enrolled,
    /// only the child sign-ins are bound again, and that is skipped when the enroll stage already
    /// completed and no child sync is pending.
    /// </summary>
    private async Task<string> RunEnrollAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        // An empty device id means the machine has never been paired, so the full enroll runs with
        // every child that has a sid.
        var deviceId = CompanionConfiguration.GetRemoteDeviceId();
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            var (childSids, nicknamesBySid, childIdsBySid) = CollectChildBindArguments(state);

            var result = await _remoteClient.EnrollWithSessionAsync(
                Environment.MachineName,
                childSids,
                nicknamesBySid,
                childIdsBySid,
                cancellationToken);
            if (!result.Succeeded)
            {
                throw new InvalidOperationException(result.Message);
            }

            // A successful enroll already covers the children, so no further child sync is owed.
            state.PendingChildSync = false;
            // PendingChildSync is cleared on success, but a failed enroll result throws and fails
            // the stage.
            return result.Message;
        }

        // This machine is already enrolled, so this is a child-only resync.
        if (state.IsStageComplete(StageEnroll) && !state.PendingChildSync)
        {
            // A completed enroll stage with nothing pending makes no network call at all.
            return $"Already connected (device {deviceId}).";
        }

        var (freshSids, freshNicknames, freshChildIds) = CollectChildBindArguments(state);
        // With no child sids there is nothing to bind, so the pending flag is cleared.
        if (freshSids.Count == 0)
        {
            state.PendingChildSync = false;
            return "No child sign-ins to connect yet.";
        }

        try
        {
            // A successful bind clears the pending flag, and the state is saved when RunAsync
            // records the stage.
            var bindResult = await _remoteClient.BindChildrenAsync(freshSids, freshNicknames, freshChildIds, cancellationToken);
            state.PendingChildSync = false;
            return bindResult.Message;
        }
        catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
        {
            // Transient/offline failures do not fail setup; the child sync stays pending.
            state.PendingChildSync = true;
            // The stage still counts as successful here, and a later
            // TryCompletePendingChildSyncAsync call can retry the bind.
            return "Your kids' profiles will finish connecting when this computer is back online.";
        }
    }

    /// <summary>
    /// One best-effort pass over a kept <see cref="KeeperSetupState.PendingChildSync"/>
    /// intent: binds the recorded child sign-ins again. Returns false when nothing was pending
    /// or the bind failed.
    /// </summary>
    public async Task<bool> TryCompletePendingChildSyncAsync(CancellationToken cancellationToken = default)
    {
        // Nothing is attempted unless a sync is pending and the machine already has a device id.
        var state = _stateStore.Load();
        if (!state.PendingChildSync || string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId()))
        {
            return false;
        }

        var (childSids, nicknamesBySid, childIdsBySid) = CollectChildBindArguments(state);
        // Having no child sids counts as done: the flag is cleared and saved, and the method
        // returns true.
        if (childSids.Count == 0)
        {
            state.PendingChildSync = false;
            _stateStore.Save(state);
            return true;
        }

        try
        {
            // The bind result is not inspected. Any non-cancellation exception returns false and
            // leaves the flag set for another try.
            await _remoteClient.BindChildrenAsync(childSids, nicknamesBySid, childIdsBySid, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }

        state.PendingChildSync = false;
        _stateStore.Save(state);
        return true;
    }

    private static (List<string> ChildSids, Dictionary<string, string> NicknamesBySid, Dictionary<string, string> ChildIdsBySid) CollectChildBindArguments(KeeperSetupState state)
    {
        var childSids = new List<string>();
        var nicknamesBySid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var childIdsBySid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in state.Children)
        {
            // TryAdd also acts as the duplicate check, so the first nickname recorded for a sid is
            // the one sent.
            if (string.IsNullOrWhiteSpace(child.WindowsSid)
                || !nicknamesBySid.TryAdd(child.WindowsSid, child.Nickname))
            {
                continue;
            }
            childSids.Add(child.WindowsSid);
            if (!string.IsNullOrWhiteSpace(child.ChildId))
            {
                childIdsBySid[child.WindowsSid] = child.ChildId;
            }
        }
        return (childSids, nicknamesBySid, childIdsBySid);
    }

    private static bool IsTransportFailure(Exception exception, CancellationToken cancellationToken)
    {
        // HttpClient timeouts surface as TaskCanceledException. That exception counts as a
        // transport failure only when the caller's token was not cancelled, so a real cancellation
        // still propagates.
        return exception is HttpRequestException
            || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested);
    }

    private Task<string> RunWebGuardAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        // A failed policy write fails the stage; a null error is reported as "unknown error".
        var browserSetup = new WebGuardBrowserSetup();
        var result = browserSetup.ApplyManagedPolicy();
        if (!result.Succeeded)
        {
            throw new InvalidOperationException($"Web safety could not be set up: {result.Error ?? "unknown error"}");
        }

        return Task.FromResult("Web safety deployed to Edge, Chrome and Brave.");
    }

    private async Task<string> RunVerifyAsync(KeeperSetupState state, CancellationToken cancellationToken)
    {
        // Verification is a session refresh, and any exception it throws fails the verify stage.
        await _session.RefreshAsync(cancellationToken);
        return "Setup verified.";
    }
}
