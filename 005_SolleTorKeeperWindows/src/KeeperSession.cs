/*
 * Runs a machine review and keeps the state a review-and-repair screen binds to. A refresh
 * captures a snapshot, analyzes it into CurrentReport, archives it, and then starts a background
 * pass over Windows event logs that re-analyzes and re-archives the same snapshot with logs added.
 * Repairs run one at a time under IsApplyingRepair, go into a bounded history that the store
 * persists, and usually trigger a new refresh. Account roles and protection switches are written
 * through CompanionConfiguration and read back into Configuration, and the repair plan and local
 * action list are rebuilt from CurrentReport. Most changes raise StateChanged, while repair
 * progress ticks raise RepairProgressChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Has no locks. Concurrent use is limited only by the IsRefreshing and IsApplyingRepair flags, so
/// callers are expected to drive it from one context, such as a UI thread whose synchronization
/// context the Progress callbacks post back to.
/// </summary>
public sealed class KeeperSession
{
    private readonly IMachineSnapshotProvider _snapshotProvider;
    private readonly IDiagnosticAnalyzer _analyzer;
    private readonly IRepairExecutor _repairExecutor;
    private readonly IDiagnosticReportArchive _reportArchive;
    private readonly IRepairHistoryStore _repairHistoryStore;
    /// <summary>
    /// Newest entry first, because each new result is inserted at index 0. TrimRepairHistory keeps
    /// it at MaxRepairHistoryCount entries or fewer.
    /// </summary>
    private readonly List<RepairExecutionResult> _repairHistory = new();
    /// <summary>
    /// Holds the composite keys of results added through this instance. Entries loaded from the
    /// store are never added here, so IsCurrentRunRepair tells session results apart from earlier
    /// ones.
    /// </summary>
    private readonly HashSet<string> _currentRunRepairHistoryKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// The cap applies to the entries loaded at construction as well as to each insert.
    /// </summary>
    private const int MaxRepairHistoryCount = 20;
    /// <summary>
    /// Non-null while an event-log review started by the last successful refresh may still be
    /// running. CancelWindowsEventReview cancels it, disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _windowsEventReviewCancellation;

    public KeeperSession(
        IMachineSnapshotProvider snapshotProvider,
        IDiagnosticAnalyzer analyzer,
        IRepairExecutor repairExecutor,
        IDiagnosticReportArchive reportArchive,
        IRepairHistoryStore repairHistoryStore)
    {
        _snapshotProvider = snapshotProvider;
        _analyzer = analyzer;
        _repairExecutor = repairExecutor;
        _reportArchive = reportArchive;
        _repairHistoryStore = repairHistoryStore;
        // Keeps the first 20 entries in the order the store returns them. None of these get a key
        // in _currentRunRepairHistoryKeys.
        _repairHistory.AddRange(_repairHistoryStore.Load().Take(MaxRepairHistoryCount));
        // Reads every setting once so that Configuration is filled before any caller sees the
        // object.
        Configuration = LoadConfiguration();
        // CurrentReport is still null here, so this sets LocalRepairActions and RepairPlan to
        // empty lists.
        RebuildDerivedState();
    }

    public event EventHandler? StateChanged;

    public event EventHandler? RepairProgressChanged;

    public DiagnosticReport? CurrentReport { get; private set; }

    public KeeperConfigurationState Configuration { get; private set; } = new();

    /// <summary>
    /// Read again from CompanionConfiguration on every access rather than cached in Configuration,
    /// so it reflects writes made by SetWatchedAccountAssociation without a reload.
    /// </summary>
    public IReadOnlyDictionary<string, string> WatchedAccountNicknames =>
        CompanionConfiguration.GetWatchedAccountNicknames();

    public IReadOnlyDictionary<string, string> WatchedAccountChildIds =>
        CompanionConfiguration.GetWatchedAccountChildIds();

    public bool IsRefreshing { get; private set; }

    public double RefreshProgressValue { get; private set; }

    public string RefreshProgressText { get; private set; } = "Preparing system review...";

    public bool IsReviewingWindowsEvents { get; private set; }

    public double WindowsEventReviewProgressValue { get; private set; }

    /// <summary>
    /// Used only when the options for the next refresh are built. It is trimmed there, and a blank
    /// value becomes null.
    /// </summary>
    public string ExpectedChildUserName { get; set; } = string.Empty;

    public IReadOnlyList<KeeperRepairPlanItem> RepairPlan { get; private set; } = [];

    public IReadOnlyList<RepairActionDefinition> LocalRepairActions { get; private set; } = [];

    public string LastError { get; private set; } = string.Empty;

    public string WindowsEventReviewProgressText { get; private set; } = string.Empty;

    public string LastArchiveError { get; private set; } = string.Empty;

    public string LastArchivedReportPath { get; private set; } = string.Empty;

    public string LastRepairHistoryError { get; private set; } = string.Empty;

    public string LastMonitorPolicyBootstrapMessage { get; private set; } = string.Empty;

    public string LastMonitorPolicyBootstrapError { get; private set; } = string.Empty;

    public string LastExecutablePathSaveError { get; private set; } = string.Empty;

    public string LastWindowsEventReviewError { get; private set; } = string.Empty;

    public bool IsApplyingRepair { get; private set; }

    public double RepairProgressValue { get; private set; }

    public string ApplyingRepairActionKey { get; private set; } = string.Empty;

    public string ApplyingRepairTitle { get; private set; } = string.Empty;

    public string RepairProgressText { get; private set; } = string.Empty;

    public string RepairProgressOutput { get; private set; } = string.Empty;

    public RepairExecutionResult? LastRepairResult { get; private set; }

    public IReadOnlyList<RepairExecutionResult> RepairHistory => _repairHistory;

    public int SetupGuideStepIndex { get; private set; }

    public async Task RefreshAsync(
        CancellationToken cancellationToken = default)
    {
        // Re-entry guard. A second call during a refresh returns a completed task at once and does
        // not wait for the running refresh, so a repair's follow-up refresh is skipped if a
        // refresh is already running.
        if (IsRefreshing)
        {
            return;
        }

        // Cancels the previous event-log review first. That review's finally block then sees the
        // cancellation and leaves IsReviewingWindowsEvents alone, so the flags set below are not
        // changed by the old task.
        CancelWindowsEventReview();
        IsRefreshing = true;
        IsReviewingWindowsEvents = false;
        WindowsEventReviewProgressValue = 0;
        WindowsEventReviewProgressText = string.Empty;
        RefreshProgressValue = 0;
        RefreshProgressText = "Preparing system review...";
        LastError = string.Empty;
        LastArchiveError = string.Empty;
        LastArchivedReportPath = string.Empty;
        LastWindowsEventReviewError = string.Empty;
        OnStateChanged();

        try
        {
            // Built once and shared with the analysis, the archive document and the later
            // event-log pass, so all three use the same watched lists and repair history.
            var diagnosticOptions = BuildDiagnosticOptions();

            var snapshotProgress = new Progress<MachineSnapshotProgress>(progress =>
            {
                // Maps capture progress onto the 0 to 85 band of the bar. For example, 50 percent
                // captured shows 42.5, and anything above 100 still shows 85. The remaining steps
                // use fixed values: 90 for analysis, 96 for saving and 100 when done.
                RefreshProgressValue = Math.Clamp(progress.PercentComplete * 0.85, 0, 85);
                RefreshProgressText = progress.StatusText;
                OnStateChanged();
            });
            var snapshot = await _snapshotProvider.CaptureAsync(snapshotProgress, cancellationToken);
            RefreshProgressValue = 90;
            RefreshProgressText = "Analyzing review results...";
            OnStateChanged();
            // Analysis runs on the snapshot without system logs. The logs are merged in and
            // analyzed again by the background pass started below.
            CurrentReport = _analyzer.Analyze(snapshot, diagnosticOptions);
            RebuildDerivedState();

            // Archive failures get their own try block: a failed save sets LastArchiveError but
            // still lets the event-log review start, and it leaves LastError empty so the review
            // counts as complete.
            try
            {
                RefreshProgressValue = 96;
                RefreshProgressText = "Saving local review report...";
                OnStateChanged();
                var archiveResult = await _reportArchive.SaveAsync(
                    CreateArchiveDocument(CurrentReport, diagnosticOptions),
                    cancellationToken);
                LastArchivedReportPath = archiveResult.FilePath;
            }
            catch (Exception exception)
            {
                LastArchiveError = exception.Message;
                LastArchivedReportPath = string.Empty;
            }

            // Reached only when capture and analysis succeeded. The review is not awaited, so
            // RefreshAsync returns while logs are still being read.
            StartWindowsEventReview(snapshot, diagnosticOptions);
        }
        catch (Exception exception)
        {
            // Cancellation of the capture also ends up here as an OperationCanceledException, and
            // its message is shown as LastError.
            LastError = exception.Message;
        }
        finally
        {
            // On failure the bar stays where the review stopped. For example, a capture that
            // throws at 30 percent leaves 25.5 on the bar, next to the text "System review
            // stopped."
            RefreshProgressValue = string.IsNullOrWhiteSpace(LastError) ? 100 : RefreshProgressValue;
            RefreshProgressText = string.IsNullOrWhiteSpace(LastError)
                ? "System review complete."
                : "System review stopped.";
            IsRefreshing = false;
            OnStateChanged();
        }
    }

    /// <summary>
    /// Convenience overload that always runs a refresh after the repair.
    /// </summary>
    public async Task ExecuteRepairAsync(
        RepairActionDefinition action,
        CancellationToken cancellationToken = default)
    {
        await ExecuteRepairAsync(action, refreshAfter: true, cancellationToken);
    }

    public async Task ExecuteRepairAsync(
        RepairActionDefinition action,
        bool refreshAfter,
        CancellationToken cancellationToken = default)
    {
        // IsApplyingRepair is shared with SetLocalAccountPasswordAsync, so only one repair of
        // either kind runs at a time. A call made during a repair returns without doing anything.
        if (IsApplyingRepair)
        {
            return;
        }

        IsApplyingRepair = true;
        ApplyingRepairActionKey = action.ActionKey;
        ApplyingRepairTitle = action.Title;
        RepairProgressValue = 0;
        RepairProgressText = $"Starting {action.Title}...";
        RepairProgressOutput = string.Empty;
        LastError = string.Empty;
        LastRepairResult = null;
        OnStateChanged();

        try
        {
            // A blank OutputLine leaves the previous line in place, so the last non-empty output
            // stays visible. These ticks raise RepairProgressChanged, not StateChanged, so
            // listeners can update only the progress display.
            var progress = new Progress<RepairExecutionProgress>(progress =>
            {
                RepairProgressValue = Math.Clamp(progress.PercentComplete, 0, 100);
                RepairProgressText = progress.StatusText;
                if (!string.IsNullOrWhiteSpace(progress.OutputLine))
                {
                    RepairProgressOutput = progress.OutputLine;
                }

                OnRepairProgressChanged();
            });

            // The Progress object was created on the caller's thread before Task.Run, so its
            // callbacks post back to the caller's context even though the executor starts on the
            // thread pool. A token that is already cancelled makes Task.Run throw before the
            // executor runs.
            LastRepairResult = await Task.Run(
                () => _repairExecutor.ExecuteAsync(action, progress, cancellationToken),
                cancellationToken);
            RepairProgressValue = 100;
            RepairProgressText = LastRepairResult.Succeeded
                ? $"{action.Title} complete."
                : $"{action.Title} did not complete.";

            // The result message replaces the last progress line only when it has text.
            if (!string.IsNullOrWhiteSpace(LastRepairResult.Message))
            {
                RepairProgressOutput = LastRepairResult.Message;
            }

            OnStateChanged();

            // Uses CancellationToken.None so the result is still recorded and saved if the caller
            // cancels afterwards. The history is updated before the refresh, so the refresh's
            // options already include this result.
            await AddRepairHistoryResultAsync(LastRepairResult, CancellationToken.None);

            if (refreshAfter)
            {
                // IsApplyingRepair is still true during this refresh and is cleared only in the
                // finally block below.
                await RefreshAsync(cancellationToken);
            }
        }
        catch (Exception exception)
        {
            // A failure here can come from the executor or from a history save error other than an
            // I/O or access error. Unlike SetLocalAccountPasswordAsync, this path adds no history
            // entry.
            LastError = exception.Message;
            RepairProgressText = $"{action.Title} stopped.";
            RepairProgressOutput = exception.Message;
        }
        finally
        {
            IsApplyingRepair = false;
            ApplyingRepairActionKey = string.Empty;
            ApplyingRepairTitle = string.Empty;
            OnStateChanged();
        }
    }

    private void StartWindowsEventReview(
        MachineSnapshot baseSnapshot,
        DiagnosticOptions diagnosticOptions)
    {
        // A new source is made for each review. The previous one was already cancelled and
        // released by RefreshAsync before this point.
        _windowsEventReviewCancellation = new CancellationTokenSource();
        IsReviewingWindowsEvents = true;
        WindowsEventReviewProgressValue = 0;
        WindowsEventReviewProgressText = "Reviewing Windows event history...";
        LastWindowsEventReviewError = string.Empty;
        OnStateChanged();

        // The task is discarded on purpose: RunWindowsEventReviewAsync catches its own exceptions,
        // so nothing goes unobserved.
        _ = RunWindowsEventReviewAsync(
            baseSnapshot,
            diagnosticOptions,
            _windowsEventReviewCancellation.Token);
    }

    private async Task RunWindowsEventReviewAsync(
        MachineSnapshot baseSnapshot,
        DiagnosticOptions diagnosticOptions,
        CancellationToken cancellationToken)
    {
        try
        {
            var progress = new Progress<MachineSnapshotProgress>(progress =>
            {
                WindowsEventReviewProgressValue = Math.Clamp(progress.PercentComplete, 0, 100);
                WindowsEventReviewProgressText = progress.StatusText;
                OnStateChanged();
            });
            // Only the system logs are captured here. The rest of the snapshot is reused from the
            // refresh that started this review.
            var systemLogs = await _snapshotProvider.CaptureSystemLogsAsync(progress, cancellationToken);
            // Stops a review that was cancelled while the capture was finishing, before it can
            // replace the report.
            cancellationToken.ThrowIfCancellationRequested();

            // Skips the merge if CurrentReport no longer holds this snapshot, for example after a
            // later refresh set a new report. The finally block still clears the progress flag
            // when this review was not cancelled.
            if (CurrentReport is null || !ReferenceEquals(CurrentReport.Snapshot, baseSnapshot))
            {
                return;
            }

            // The merged snapshot is a new object, so the new report's Snapshot is no longer
            // reference-equal to baseSnapshot.
            var enrichedSnapshot = WithSystemLogs(baseSnapshot, systemLogs);
            // Re-analysis uses the options captured at refresh time, so repairs recorded since
            // then are not part of this report's options.
            CurrentReport = _analyzer.Analyze(enrichedSnapshot, diagnosticOptions);
            RebuildDerivedState();
            WindowsEventReviewProgressValue = 100;
            WindowsEventReviewProgressText = "Windows event review complete.";
            OnStateChanged();

            try
            {
                // Saved as a second archive document with its own ArchiveId. On success
                // LastArchivedReportPath points to this richer copy and any earlier archive error
                // is cleared.
                var archiveResult = await _reportArchive.SaveAsync(
                    CreateArchiveDocument(CurrentReport, diagnosticOptions),
                    cancellationToken);
                LastArchivedReportPath = archiveResult.FilePath;
                LastArchiveError = string.Empty;
            }
            catch (Exception exception)
            {
                LastArchiveError = exception.Message;
                LastArchivedReportPath = string.Empty;
            }
        }
        catch (OperationCanceledException)
        {
            // A newer review replaced this one.
        }
        catch (Exception exception)
        {
            LastWindowsEventReviewError = exception.Message;
            WindowsEventReviewProgressText = "Windows event review stopped.";
        }
        finally
        {
            // A cancelled review leaves the flag alone, because the refresh that cancelled it has
            // already reset the review state.
            if (!cancellationToken.IsCancellationRequested)
            {
                IsReviewingWindowsEvents = false;
                OnStateChanged();
            }
        }
    }

    private void CancelWindowsEventReview()
    {
        if (_windowsEventReviewCancellation is null)
        {
            return;
        }

        // Cancel is called before Dispose so the running review sees the request through the token
        // it already holds.
        _windowsEventReviewCancellation.Cancel();
        _windowsEventReviewCancellation.Dispose();
        _windowsEventReviewCancellation = null;
    }

    /// <summary>
    /// Returns null only when another repair is already running. Otherwise it returns a result,
    /// including a failed one built from the exception.
    /// </summary>
    public async Task<RepairExecutionResult?> SetLocalAccountPasswordAsync(
        string userName,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        const string actionKey = "set-local-account-password";
        const string title = "Set local account password";
        if (IsApplyingRepair)
        {
            return null;
        }

        IsApplyingRepair = true;
        ApplyingRepairActionKey = actionKey;
        ApplyingRepairTitle = title;
        RepairProgressValue = 0;
        RepairProgressText = "Setting local account password...";
        RepairProgressOutput = string.Empty;
        LastError = string.Empty;
        LastRepairResult = null;
        OnStateChanged();

        try
        {
            // Runs without Task.Run and without a progress reporter, so the bar goes straight from
            // 0 to 100.
            LastRepairResult = await _repairExecutor.SetLocalAccountPasswordAsync(userName, newPassword, cancellationToken);
            RepairProgressValue = 100;
            RepairProgressText = LastRepairResult.Succeeded
                ? "Password update complete."
                : "Password update did not complete.";
            // Assigned even when the message is empty, unlike ExecuteRepairAsync, which keeps the
            // previous output line in that case.
            RepairProgressOutput = LastRepairResult.Message;
            OnStateChanged();

            await AddRepairHistoryResultAsync(LastRepairResult, CancellationToken.None);
            // Always refreshes, so the account list reflects the change. If a refresh is already
            // running, this call returns at once.
            await RefreshAsync(cancellationToken);
            return LastRepairResult;
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            // Builds a failure record so that exceptions, cancellation included, still appear in
            // the history with the target user.
            LastRepairResult = new RepairExecutionResult
            {
                ActionKey = actionKey,
                Target = userName,
                Succeeded = false,
                Message = exception.Message
            };
            RepairProgressText = "Password update stopped.";
            RepairProgressOutput = exception.Message;
            await AddRepairHistoryResultAsync(LastRepairResult, CancellationToken.None);
            return LastRepairResult;
        }
        finally
        {
            IsApplyingRepair = false;
            ApplyingRepairActionKey = string.Empty;
            ApplyingRepairTitle = string.Empty;
            OnStateChanged();
        }
    }

    /// <summary>
    /// True only for results added through this instance that have not yet been trimmed away. The
    /// match uses the same composite key as AddRepairHistoryResultAsync.
    /// </summary>
    public bool IsCurrentRunRepair(RepairExecutionResult repair)
    {
        return _currentRunRepairHistoryKeys.Contains(CreateRepairHistoryKey(repair));
    }

    /// <summary>
    /// Updates the in-memory list and notifies listeners before the save, so the UI shows the entry
    /// even if saving fails. Only I/O and access errors are caught; other exceptions reach the
    /// calling repair method.
    /// </summary>
    private async Task AddRepairHistoryResultAsync(RepairExecutionResult repair, CancellationToken cancellationToken)
    {
        var repairKey = CreateRepairHistoryKey(repair);
        _currentRunRepairHistoryKeys.Add(repairKey);
        _repairHistory.Insert(0, repair);
        TrimRepairHistory();
        OnStateChanged();

        try
        {
            // Passes a copy so that later inserts or trims do not change the list the store is
            // working with.
            await _repairHistoryStore.SaveAsync(_repairHistory.ToList(), cancellationToken);
            LastRepairHistoryError = string.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LastRepairHistoryError = exception.Message;
        }
    }

    private void TrimRepairHistory()
    {
        // Removes entries from the oldest end. For example, 20 entries plus a new insert gives 21,
        // so the last entry is removed along with its current-run key.
        while (_repairHistory.Count > MaxRepairHistoryCount)
        {
            var removedRepair = _repairHistory[^1];
            _repairHistory.RemoveAt(_repairHistory.Count - 1);
            _currentRunRepairHistoryKeys.Remove(CreateRepairHistoryKey(removedRepair));
        }
    }

    /// <summary>
    /// Joins the fields with the unit-separator character U+001F so values with spaces or colons
    /// stay apart. For example, "start-service", "Spooler", True, the ticks and "Done" become one
    /// key. The UtcTicks field tells repeated runs of the same action apart.
    /// </summary>
    private static string CreateRepairHistoryKey(RepairExecutionResult repair)
    {
        return string.Join(
            "\u001f",
            repair.ActionKey,
            repair.Target,
            repair.Succeeded,
            repair.ExecutedAtUtc.UtcTicks,
            repair.Message);
    }

    public void SetSetupGuideStepIndex(int stepIndex)
    {
        // Negative values clamp to 0. There is no upper bound here, and no StateChanged is raised.
        SetupGuideStepIndex = Math.Max(0, stepIndex);
    }

    public bool HasRepairPlanForArea(KeeperRepairArea area)
    {
        // Items from BuildRepairPlan always have at least one repair, so the count check only
        // matters for items built some other way.
        return RepairPlan.Any(item => item.Areas.Contains(area) && item.Repairs.Count > 0);
    }

    public KeeperAccountRole GetAccountRole(string userName, string sid)
    {
        // Protected accounts are checked first, so a name in both lists is reported as
        // ProtectedParent.
        if (ContainsAccountName(Configuration.ProtectedAccounts, userName))
        {
            return KeeperAccountRole.ProtectedParent;
        }

        // Watched status matches by name without the domain part, or by trimmed SID ignoring case.
        // A renamed account therefore still matches through its SID.
        if (ContainsAccountName(Configuration.WatchedAccounts, userName) ||
            (!string.IsNullOrWhiteSpace(sid) && ContainsNormalized(Configuration.WatchedAccountSids, sid)))
        {
            return KeeperAccountRole.WatchedChild;
        }

        return KeeperAccountRole.Ignored;
    }

    public void SetAccountRole(string userName, string sid, KeeperAccountRole role)
    {
        // Removes the user from both name lists and the SID from the watched SIDs, then adds back
        // only what the new role needs. The Ignored role therefore clears the account everywhere.
        var watchedAccounts = Configuration.WatchedAccounts
            .Where(account => !AccountNamesMatch(account, userName))
            .ToList();
        var watchedSids = new HashSet<string>(Configuration.WatchedAccountSids, StringComparer.OrdinalIgnoreCase);
        var protectedAccounts = Configuration.ProtectedAccounts
            .Where(account => !AccountNamesMatch(account, userName))
            .ToList();

        // "Unavailable" is treated the same as a missing SID and is never stored.
        if (!string.IsNullOrWhiteSpace(sid) &&
            !string.Equals(sid, "Unavailable", StringComparison.OrdinalIgnoreCase))
        {
            watchedSids.Remove(sid);
        }

        if (role == KeeperAccountRole.WatchedChild)
        {
            // Stored without the domain part, so "PC\\Sam" is saved as "Sam".
            watchedAccounts.Add(NormalizeAccountName(userName));
            if (!string.IsNullOrWhiteSpace(sid) &&
                !string.Equals(sid, "Unavailable", StringComparison.OrdinalIgnoreCase))
            {
                watchedSids.Add(sid);
            }
        }
        else if (role == KeeperAccountRole.ProtectedParent)
        {
            protectedAccounts.Add(NormalizeAccountName(userName));
        }

        // The companion nickname and child-id maps are updated before the role lists are saved and
        // reloaded.
        SyncChildAssociationForRole(userName, sid, role);
        SaveAccountRoles(watchedAccounts, watchedSids, protectedAccounts);
    }

    /// <summary>
    /// Both maps are keyed by trimmed SID ignoring case. Watched children keep any existing
    /// non-blank nickname and otherwise get their user name. Any other role drops both the nickname
    /// and the child id for that SID.
    /// </summary>
    private static void SyncChildAssociationForRole(string userName, string sid, KeeperAccountRole role)
    {
        if (string.IsNullOrWhiteSpace(sid) ||
            string.Equals(sid, "Unavailable", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var normalizedSid = sid.Trim();
        var nicknames = new Dictionary<string, string>(
            CompanionConfiguration.GetWatchedAccountNicknames(),
            StringComparer.OrdinalIgnoreCase);
        var childIds = new Dictionary<string, string>(
            CompanionConfiguration.GetWatchedAccountChildIds(),
            StringComparer.OrdinalIgnoreCase);

        if (role == KeeperAccountRole.WatchedChild)
        {
            if (!nicknames.TryGetValue(normalizedSid, out var existingNickname) ||
                string.IsNullOrWhiteSpace(existingNickname))
            {
                // A null user name becomes an empty nickname rather than throwing.
                nicknames[normalizedSid] = userName?.Trim() ?? string.Empty;
            }
        }
        else
        {
            nicknames.Remove(normalizedSid);
            childIds.Remove(normalizedSid);
        }

        CompanionConfiguration.SetWatchedAccountNicknames(nicknames);
        CompanionConfiguration.SetWatchedAccountChildIds(childIds);
    }

    /// <summary>
    /// Does nothing without a usable SID and a non-blank nickname. A null childId leaves child ids
    /// untouched, a blank one removes the entry, and any other value is stored trimmed.
    /// Configuration is not reloaded because these maps are not part of it.
    /// </summary>
    public void SetWatchedAccountAssociation(string sid, string nickname, string childId)
    {
        if (string.IsNullOrWhiteSpace(sid) ||
            string.Equals(sid, "Unavailable", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(nickname))
        {
            return;
        }

        var normalizedSid = sid.Trim();
        var nicknames = new Dictionary<string, string>(
            CompanionConfiguration.GetWatchedAccountNicknames(),
            StringComparer.OrdinalIgnoreCase)
        {
            [normalizedSid] = nickname.Trim()
        };
        CompanionConfiguration.SetWatchedAccountNicknames(nicknames);

        if (childId is not null)
        {
            var childIds = new Dictionary<string, string>(
                CompanionConfiguration.GetWatchedAccountChildIds(),
                StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(childId))
            {
                childIds.Remove(normalizedSid);
            }
            else
            {
                childIds[normalizedSid] = childId.Trim();
            }

            CompanionConfiguration.SetWatchedAccountChildIds(childIds);
        }

        OnStateChanged();
    }

    /// <summary>
    /// Replaces the watched lists and the whole nickname map with exactly the given accounts rather
    /// than merging. Child ids are left as they are. Any account made watched is removed from the
    /// protected list.
    /// </summary>
    public void SetWatchedChildAccounts(IEnumerable<(string UserName, string Sid, string Nickname)> accounts)
    {
        var resolved = accounts.ToList();
        var watchedAccounts = new List<string>();
        var watchedSids = new List<string>();
        var nicknameEntries = new List<KeyValuePair<string, string>>();

        foreach (var account in resolved)
        {
            if (!string.IsNullOrWhiteSpace(account.UserName))
            {
                watchedAccounts.Add(account.UserName.Trim());
            }

            if (!string.IsNullOrWhiteSpace(account.Sid) &&
                !string.Equals(account.Sid, "Unavailable", StringComparison.OrdinalIgnoreCase))
            {
                watchedSids.Add(account.Sid.Trim());
                nicknameEntries.Add(new KeyValuePair<string, string>(
                    account.Sid.Trim(),
                    ResolveNickname(account)));
            }
        }

        CompanionConfiguration.SetWatchedAccountNicknames(nicknameEntries);
        var protectedAccounts = Configuration.ProtectedAccounts
            .Where(account => !watchedAccounts.Any(watchedAccount => AccountNamesMatch(account, watchedAccount)))
            .ToList();
        // The monitor policy accounts come straight from the given tuples, so no SID lookup is
        // needed.
        SaveAccountRoles(watchedAccounts, watchedSids, protectedAccounts, BuildMonitorPolicyChildAccounts(resolved));
    }

    /// <summary>
    /// Makes the user protected and removes them from the watched names. Nothing is written unless
    /// the user was watched or was not yet protected. Watched SIDs are passed through unchanged, so
    /// a SID entry for this user stays.
    /// </summary>
    public void EnsureProtectedParentAccount(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            return;
        }

        var watchedAccounts = Configuration.WatchedAccounts
            .Where(account => !AccountNamesMatch(account, userName))
            .ToList();
        var protectedAccounts = Configuration.ProtectedAccounts
            .Where(account => !AccountNamesMatch(account, userName))
            .ToList();
        protectedAccounts.Add(NormalizeAccountName(userName));

        if (Configuration.WatchedAccounts.Any(account => AccountNamesMatch(account, userName)) ||
            !ContainsAccountName(Configuration.ProtectedAccounts, userName))
        {
            SaveAccountRoles(watchedAccounts, Configuration.WatchedAccountSids, protectedAccounts);
        }
    }

    public void ActivateSolleTorKeeper(
        IEnumerable<(string UserName, string Sid, string Nickname)> watchedChildAccounts,
        string? protectedParentUserName,
        string? approvedTimeZoneId,
        IReadOnlyDictionary<string, string>? childIdsBySid = null)
    {
        var resolved = watchedChildAccounts.ToList();
        // Activation switches on a fixed set of guards and switches off the unknown-path
        // executable block, whatever their earlier values were.
        CompanionConfiguration.SetTamperProofingEnabled(true);
        CompanionConfiguration.SetChildAdminPreventionEnabled(true);
        CompanionConfiguration.SetChildProcessExecutionGuardEnabled(true);
        CompanionConfiguration.SetChildHighRiskExecutableBlockEnabled(true);
        CompanionConfiguration.SetChildBrowserLimitEnabled(true);
        CompanionConfiguration.SetChildUnknownPathExecutableBlockEnabled(false);
        CompanionConfiguration.SetSystemTimeSafeguardEnabled(true);

        // A blank time zone leaves the stored approved zone unchanged.
        if (!string.IsNullOrWhiteSpace(approvedTimeZoneId))
        {
            CompanionConfiguration.SetApprovedTimeZoneId(approvedTimeZoneId);
        }

        var watchedAccounts = new List<string>();
        var watchedAccountSids = new List<string>();
        var nicknameEntries = new List<KeyValuePair<string, string>>();
        foreach (var account in resolved)
        {
            if (!string.IsNullOrWhiteSpace(account.UserName))
            {
                watchedAccounts.Add(account.UserName.Trim());
            }

            if (!string.IsNullOrWhiteSpace(account.Sid) &&
                !string.Equals(account.Sid, "Unavailable", StringComparison.OrdinalIgnoreCase))
            {
                watchedAccountSids.Add(account.Sid.Trim());
                nicknameEntries.Add(new KeyValuePair<string, string>(
                    account.Sid.Trim(),
                    ResolveNickname(account)));
            }
        }

        var protectedAccounts = Configuration.ProtectedAccounts
            .Where(account => !watchedAccounts.Any(watchedAccount => AccountNamesMatch(account, watchedAccount)))
            .ToList();
        if (!string.IsNullOrWhiteSpace(protectedParentUserName) &&
            !ContainsAccountName(protectedAccounts, protectedParentUserName))
        {
            // The parent is added even if the same name is among the watched children.
            // GetAccountRole then reports that account as ProtectedParent, because protected names
            // are checked first.
            protectedAccounts.Add(NormalizeAccountName(protectedParentUserName));
        }

        CompanionConfiguration.SetWatchedAccounts(NormalizeValues(watchedAccounts));
        CompanionConfiguration.SetWatchedAccountSids(NormalizeValues(watchedAccountSids));
        CompanionConfiguration.SetWatchedAccountNicknames(nicknameEntries);
        // Child ids are replaced wholesale only when a map is supplied. Otherwise the existing
        // ones are kept, even for SIDs no longer watched.
        if (childIdsBySid is not null)
        {
            CompanionConfiguration.SetWatchedAccountChildIds(childIdsBySid);
        }

        CompanionConfiguration.SetProtectedAccounts(NormalizeValues(protectedAccounts));
        // The policy is ensured before the reload, so Configuration and any bootstrap message
        // reflect the final state.
        TryEnsureDefaultMonitorPolicy(BuildMonitorPolicyChildAccounts(resolved));
        ReloadConfigurationFromDisk();
    }

    /// <summary>
    /// Each of these setters writes one value and then reads the whole configuration again, so
    /// Configuration, the derived lists and StateChanged follow every single change.
    /// </summary>
    public void SetTamperProofingEnabled(bool isEnabled)
    {
        CompanionConfiguration.SetTamperProofingEnabled(isEnabled);
        ReloadConfigurationFromDisk();
    }

    public void SetChildAdminPreventionEnabled(bool isEnabled)
    {
        CompanionConfiguration.SetChildAdminPreventionEnabled(isEnabled);
        ReloadConfigurationFromDisk();
    }

    public void SetChildProcessExecutionGuardEnabled(bool isEnabled)
    {
        CompanionConfiguration.SetChildProcessExecutionGuardEnabled(isEnabled);
        ReloadConfigurationFromDisk();
    }

    public void SetChildHighRiskExecutableBlockEnabled(bool isEnabled)
    {
        CompanionConfiguration.SetChildHighRiskExecutableBlockEnabled(isEnabled);
        ReloadConfigurationFromDisk();
    }

    public void SetChildBrowserLimitEnabled(bool isEnabled)
    {
        CompanionConfiguration.SetChildBrowserLimitEnabled(isEnabled);
        ReloadConfigurationFromDisk();
    }

    public void SetChildAllowedBrowserIds(IEnumerable<string> browserIds)
    {
        CompanionConfiguration.SetChildAllowedBrowserIds(browserIds);
        ReloadConfigurationFromDisk();
    }

    public void SetChildUnknownPathExecutableBlockEnabled(bool isEnabled)
    {
        CompanionConfiguration.SetChildUnknownPathExecutableBlockEnabled(isEnabled);
        ReloadConfigurationFromDisk();
    }

    public void SetServiceAutoStartEnforcementEnabled(bool isEnabled)
    {
        CompanionConfiguration.SetServiceAutoStartEnforcementEnabled(isEnabled);
        ReloadConfigurationFromDisk();
    }

    public void SetSystemIntegrityAutoRepairEnabled(bool isEnabled)
    {
        CompanionConfiguration.SetSystemIntegrityAutoRepairEnabled(isEnabled);
        ReloadConfigurationFromDisk();
    }

    public void SetSystemTimeSafeguardEnabled(bool isEnabled)
    {
        CompanionConfiguration.SetSystemTimeSafeguardEnabled(isEnabled);
        ReloadConfigurationFromDisk();
    }

    /// <summary>
    /// The id is passed on as given, without the blank check that activation applies.
    /// </summary>
    public void SetApprovedTimeZoneId(string timeZoneId)
    {
        CompanionConfiguration.SetApprovedTimeZoneId(timeZoneId);
        ReloadConfigurationFromDisk();
    }

    public void SetCustomAllowedExecutablePaths(IEnumerable<string> paths)
    {
        // Paths are normalized by ChildProcessExecutionPolicy before saving, the same way
        // LoadConfiguration normalizes them on read.
        TrySaveExecutablePaths(() =>
            CompanionConfiguration.SetCustomAllowedExecutablePaths(
                ChildProcessExecutionPolicy.NormalizeExecutablePaths(paths)));
    }

    public void SetCustomBlockedExecutablePaths(IEnumerable<string> paths)
    {
        TrySaveExecutablePaths(() =>
            CompanionConfiguration.SetCustomBlockedExecutablePaths(
                ChildProcessExecutionPolicy.NormalizeExecutablePaths(paths)));
    }

    /// <summary>
    /// Saves a custom executable path list, recording access-control and I/O failures in
    /// <see cref="LastExecutablePathSaveError"/> instead of letting them escape to the caller.
    /// </summary>
    private void TrySaveExecutablePaths(Action save)
    {
        try
        {
            save();
            LastExecutablePathSaveError = string.Empty;
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException
            or System.Security.SecurityException
            or IOException)
        {
            LastExecutablePathSaveError = exception.Message;
        }

        // Runs after a failed save too, so Configuration shows what is actually stored rather than
        // the rejected list.
        ReloadConfigurationFromDisk();
    }

    private static KeeperConfigurationState LoadConfiguration()
    {
        // Name and SID lists are trimmed, stripped of blanks and de-duplicated ignoring case. The
        // current time zone values are read from the system on each load, not from stored
        // settings.
        return new KeeperConfigurationState
        {
            WatchedAccounts = NormalizeValues(CompanionConfiguration.GetWatchedAccounts()),
            WatchedAccountSids = NormalizeValues(CompanionConfiguration.GetWatchedAccountSids()),
            ProtectedAccounts = NormalizeValues(CompanionConfiguration.GetProtectedAccounts()),
            IsTamperProofingEnabled = CompanionConfiguration.IsTamperProofingEnabled(),
            IsChildAdminPreventionEnabled = CompanionConfiguration.IsChildAdminPreventionEnabled(),
            IsChildProcessExecutionGuardEnabled = CompanionConfiguration.IsChildProcessExecutionGuardEnabled(),
            IsChildHighRiskExecutableBlockEnabled = CompanionConfiguration.IsChildHighRiskExecutableBlockEnabled(),
            IsChildBrowserLimitEnabled = CompanionConfiguration.IsChildBrowserLimitEnabled(),
            ChildAllowedBrowserIds = CompanionConfiguration.GetChildAllowedBrowserIds(),
            IsChildUnknownPathExecutableBlockEnabled = CompanionConfiguration.IsChildUnknownPathExecutableBlockEnabled(),
            IsServiceAutoStartEnforcementEnabled = CompanionConfiguration.IsServiceAutoStartEnforcementEnabled(),
            IsSystemIntegrityAutoRepairEnabled = CompanionConfiguration.IsSystemIntegrityAutoRepairEnabled(),
            IsSystemTimeSafeguardEnabled = CompanionConfiguration.IsSystemTimeSafeguardEnabled(),
            ApprovedTimeZoneId = CompanionConfiguration.GetApprovedTimeZoneId(),
            CurrentTimeZoneId = SystemTimeSafeguard.GetCurrentTimeZoneId(),
            CurrentTimeZoneDisplayName = SystemTimeSafeguard.GetCurrentTimeZoneDisplayName(),
            CustomAllowedExecutablePaths = ChildProcessExecutionPolicy.NormalizeExecutablePaths(
                CompanionConfiguration.GetCustomAllowedExecutablePaths()),
            CustomBlockedExecutablePaths = ChildProcessExecutionPolicy.NormalizeExecutablePaths(
                CompanionConfiguration.GetCustomBlockedExecutablePaths())
        };
    }

    private void SaveAccountRoles(
        IEnumerable<string> watchedAccounts,
        IEnumerable<string> watchedAccountSids,
        IEnumerable<string> protectedAccounts,
        IEnumerable<SolleTorMonitorPolicyChildAccount>? monitorPolicyChildAccounts = null)
    {
        // Normalized once so the stored lists and the monitor policy accounts built from them
        // agree.
        var watchedAccountValues = NormalizeValues(watchedAccounts);
        var watchedAccountSidValues = NormalizeValues(watchedAccountSids);
        CompanionConfiguration.SetWatchedAccounts(watchedAccountValues);
        CompanionConfiguration.SetWatchedAccountSids(watchedAccountSidValues);
        CompanionConfiguration.SetProtectedAccounts(NormalizeValues(protectedAccounts));
        // Without an explicit list, policy accounts are derived by resolving each watched SID to
        // its account name.
        monitorPolicyChildAccounts ??= BuildMonitorPolicyChildAccounts(watchedAccountValues, watchedAccountSidValues);
        TryEnsureDefaultMonitorPolicy(monitorPolicyChildAccounts);
        ReloadConfigurationFromDisk();
    }

    private void TryEnsureDefaultMonitorPolicy(IEnumerable<SolleTorMonitorPolicyChildAccount> childAccounts)
    {
        try
        {
            // Failures of the listed kinds are recorded for display instead of thrown, so a role
            // change is not undone by a policy problem. Other exception types still reach the
            // caller.
            var result = SolleTorMonitorPolicyBootstrapper.EnsureDefaultChildPolicies(childAccounts, null);
            LastMonitorPolicyBootstrapMessage = result.Message;
            LastMonitorPolicyBootstrapError = string.Empty;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            LastMonitorPolicyBootstrapMessage = string.Empty;
            LastMonitorPolicyBootstrapError = exception.Message;
        }
    }

    private static IReadOnlyList<SolleTorMonitorPolicyChildAccount> BuildMonitorPolicyChildAccounts(
        IEnumerable<string> watchedAccounts,
        IEnumerable<string> watchedAccountSids)
    {
        var accountValues = NormalizeValues(watchedAccounts).ToList();
        var sidValues = NormalizeValues(watchedAccountSids).ToList();
        var children = new List<SolleTorMonitorPolicyChildAccount>();
        // One entry is made per SID. Each SID is resolved to its own account name, using the
        // watched list's spelling when it matches. A SID that cannot be resolved gets an empty name.
        for (var index = 0; index < sidValues.Count; index++)
        {
            var resolvedName = ResolveAccountNameForSid(sidValues[index]);
            // For example, a SID that resolves to "PC\\Sam" yields "Sam". If the watched list
            // holds "sam", that spelling is used. A SID that cannot be resolved gives an empty
            // name, which is used for both name fields.
            var userName = string.IsNullOrWhiteSpace(resolvedName)
                ? string.Empty
                : accountValues.FirstOrDefault(account => AccountNamesMatch(account, resolvedName)) ?? resolvedName;
            children.Add(new SolleTorMonitorPolicyChildAccount(
                userName,
                sidValues[index],
                userName));
        }

        return children;
    }

    private static IReadOnlyList<SolleTorMonitorPolicyChildAccount> BuildMonitorPolicyChildAccounts(
        IEnumerable<(string UserName, string Sid, string Nickname)> watchedChildAccounts)
    {
        var children = new List<SolleTorMonitorPolicyChildAccount>();
        foreach (var account in watchedChildAccounts)
        {
            // Entries without a usable SID are skipped, so the policy only covers accounts it can
            // identify.
            if (string.IsNullOrWhiteSpace(account.Sid) ||
                string.Equals(account.Sid, "Unavailable", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The tuple's nickname is not used: the trimmed user name fills both name fields, the
            // same as in the other overload.
            var userName = string.IsNullOrWhiteSpace(account.UserName) ? string.Empty : account.UserName.Trim();
            children.Add(new SolleTorMonitorPolicyChildAccount(
                userName,
                account.Sid.Trim(),
                userName));
        }

        return children;
    }

    private static string ResolveAccountNameForSid(string sid)
    {
        // Off Windows no lookup is tried and the name is empty.
        if (!OperatingSystem.IsWindows())
        {
            return string.Empty;
        }

        try
        {
            // Translation returns "DOMAIN\\name". NormalizeAccountName keeps only the part after
            // the last backslash.
            var account = (NTAccount)new SecurityIdentifier(sid).Translate(typeof(NTAccount));
            return NormalizeAccountName(account.Value);
        }
        catch (Exception exception) when (exception is IdentityNotMappedException or SystemException)
        {
            return string.Empty;
        }
    }

    private static string ResolveNickname((string UserName, string Sid, string Nickname) account)
    {
        // A non-blank nickname is used trimmed. Otherwise the trimmed user name is used, and a
        // null user name becomes an empty string.
        return (string.IsNullOrWhiteSpace(account.Nickname) ? account.UserName?.Trim() : account.Nickname.Trim()) ?? string.Empty;
    }

    private void ReloadConfigurationFromDisk()
    {
        // Apart from the constructor, this is the only place Configuration is replaced, so every
        // settings write goes through here to become visible.
        Configuration = LoadConfiguration();
        RebuildDerivedState();
        OnStateChanged();
    }

    private DiagnosticOptions BuildDiagnosticOptions()
    {
        return new DiagnosticOptions
        {
            ExpectedChildUserName = string.IsNullOrWhiteSpace(ExpectedChildUserName)
                ? null
                : ExpectedChildUserName.Trim(),
            WatchedChildUserNames = Configuration.WatchedAccounts.ToList(),
            WatchedChildSids = Configuration.WatchedAccountSids.ToList(),
            RepairHistory = _repairHistory.ToList()
        };
    }

    private void RebuildDerivedState()
    {
        // Both lists are derived only from CurrentReport. A null report gives empty lists.
        LocalRepairActions = BuildLocalRepairActions(CurrentReport);
        RepairPlan = BuildRepairPlan(CurrentReport);
    }

    private static IReadOnlyList<RepairActionDefinition> BuildLocalRepairActions(DiagnosticReport? report)
    {
        // Flattens suggestions from all findings, keeps only the ones that can run locally, and
        // de-duplicates by action key plus target ignoring case, keeping the first. For example,
        // "start-service:Spooler" and "start-service:spooler" from two findings become one action.
        return report?.Findings
            .SelectMany(finding => finding.SuggestedRepairs)
            .Where(repair => repair.CanExecuteLocally)
            .GroupBy(repair => $"{repair.ActionKey}:{repair.Target}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList() ?? [];
    }

    private static IReadOnlyList<KeeperRepairPlanItem> BuildRepairPlan(DiagnosticReport? report)
    {
        // One item per finding, with the same de-duplication applied within that finding only.
        // Findings with no local repair are dropped. Their areas are still computed from every
        // suggestion, including ones that cannot run locally.
        return report?.Findings
            .Select(finding => new KeeperRepairPlanItem
            {
                FindingId = finding.Id,
                Title = finding.Title,
                Summary = finding.Summary,
                Severity = finding.Severity,
                Category = finding.Category,
                Areas = ResolveRepairAreas(finding),
                Repairs = finding.SuggestedRepairs
                    .Where(repair => repair.CanExecuteLocally)
                    .GroupBy(repair => $"{repair.ActionKey}:{repair.Target}", StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList()
            })
            .Where(item => item.Repairs.Count > 0)
            .ToList() ?? [];
    }

    private static IReadOnlyList<KeeperRepairArea> ResolveRepairAreas(DiagnosticFinding finding)
    {
        var areas = new HashSet<KeeperRepairArea>();

        // The HashSet merges areas that several suggestions, or several branches for one
        // suggestion, yield more than once.
        foreach (var repair in finding.SuggestedRepairs)
        {
            foreach (var area in ResolveRepairAreas(finding, repair))
            {
                areas.Add(area);
            }
        }

        // The category is used only when no suggestion maps to an area. Categories other than
        // these three leave the list empty.
        if (areas.Count == 0)
        {
            switch (finding.Category)
            {
                case FindingCategory.Accounts:
                    areas.Add(KeeperRepairArea.Accounts);
                    break;
                case FindingCategory.SecurityReview:
                case FindingCategory.FamilySafety:
                    areas.Add(KeeperRepairArea.SecurityReview);
                    break;
            }
        }

        return areas.ToList();
    }

    /// <summary>
    /// An iterator, so the search text is built only when the result is enumerated. Action keys are
    /// compared in lower case, and unknown keys yield no area.
    /// </summary>
    private static IEnumerable<KeeperRepairArea> ResolveRepairAreas(
        DiagnosticFinding finding,
        RepairActionDefinition repair)
    {
        var findingText = BuildFindingSearchText(finding);

        switch (repair.ActionKey.ToLowerInvariant())
        {
            case "disable-local-account":
            case "set-local-account-password":
            case "remove-account-from-administrators":
                yield return KeeperRepairArea.Accounts;
                break;

            case "set-service-automatic":
            case "start-service":
            case "stop-service":
            case "set-service-disabled":
                yield return KeeperRepairArea.ProtectionService;
                break;

            case "start-monitor-service":
            case "install-monitor-service":
            case "restart-monitor-service":
            case "set-monitor-service-automatic":
                yield return KeeperRepairArea.ProductService;
                break;

            case "start-companion-service":
            case "install-companion-service":
                yield return KeeperRepairArea.KeeperService;
                break;

            case "enable-scheduled-task":
                yield return KeeperRepairArea.BaselineRecords;
                break;

            case "restore-family-safety-service-registry":
                yield return KeeperRepairArea.ProtectionService;
                yield return KeeperRepairArea.WindowsRecords;
                break;

            // One component repair can land in several areas, depending on words found in the
            // finding and its evidence. If none match, it yields no area.
            case "repair-family-safety-windows-components":
                if (MentionsScheduledTasks(findingText))
                {
                    yield return KeeperRepairArea.BaselineRecords;
                }

                if (MentionsFamilySafetySystemFiles(findingText))
                {
                    yield return KeeperRepairArea.WindowsRecords;
                    yield return KeeperRepairArea.BaselineRecords;
                }

                if (MentionsWindowsRecords(findingText))
                {
                    yield return KeeperRepairArea.ProtectionService;
                    yield return KeeperRepairArea.WindowsRecords;
                }

                break;

            case "sfc-scan":
                // Security review is added only when the finding itself is in that category.
                if (finding.Category == FindingCategory.SecurityReview)
                {
                    yield return KeeperRepairArea.SecurityReview;
                }

                if (MentionsFamilySafetySystemFiles(findingText))
                {
                    yield return KeeperRepairArea.WindowsRecords;
                    yield return KeeperRepairArea.BaselineRecords;
                }

                break;
        }
    }

    private static string BuildFindingSearchText(DiagnosticFinding finding)
    {
        // Lowercased so the Mentions helpers can use ordinal substring checks against lowercase
        // keywords. Each evidence label and its value are joined with a space.
        return string.Join(
            " ",
            finding.Id,
            finding.Title,
            finding.Summary,
            string.Join(" ", finding.Evidence.Select(evidence => evidence.Label + " " + evidence.Value))).ToLowerInvariant();
    }

    private static bool MentionsScheduledTasks(string findingText)
    {
        // Plain substring checks on the lowercased text, so the input must come from
        // BuildFindingSearchText.
        return findingText.Contains("scheduled task", StringComparison.Ordinal) ||
               findingText.Contains("familysafetymonitor", StringComparison.Ordinal) ||
               findingText.Contains("familysafetyrefreshtask", StringComparison.Ordinal);
    }

    private static bool MentionsFamilySafetySystemFiles(string findingText)
    {
        // "binary" is also found inside longer words, for example "binaries", so the separate
        // "binaries" check never changes the result.
        return findingText.Contains("system file", StringComparison.Ordinal) ||
               findingText.Contains("system32", StringComparison.Ordinal) ||
               findingText.Contains("wpcmon.exe", StringComparison.Ordinal) ||
               findingText.Contains("wpcdesktopmonsvc.dll", StringComparison.Ordinal) ||
               findingText.Contains("binary", StringComparison.Ordinal) ||
               findingText.Contains("binaries", StringComparison.Ordinal);
    }

    private static bool MentionsWindowsRecords(string findingText)
    {
        return findingText.Contains("registry", StringComparison.Ordinal) ||
               findingText.Contains("servicedll", StringComparison.Ordinal) ||
               findingText.Contains("wpcmonsvc", StringComparison.Ordinal) ||
               findingText.Contains("parental controls", StringComparison.Ordinal);
    }

    private static IReadOnlyList<string> NormalizeValues(IEnumerable<string> values)
    {
        // Trims, drops blanks and keeps the first spelling of case-insensitive duplicates. For
        // example, " Sam", "sam " and "" give just "Sam".
        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool ContainsNormalized(IEnumerable<string> values, string value)
    {
        // Only the probe is trimmed. The stored values are expected to be normalized already, as
        // NormalizeValues leaves them.
        return !string.IsNullOrWhiteSpace(value) &&
               values.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    private static bool ContainsAccountName(IEnumerable<string> values, string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               values.Any(existing => AccountNamesMatch(existing, value));
    }

    private static bool AccountNamesMatch(string left, string right)
    {
        // A blank value on either side never matches. "CONTOSO\\Sam" matches "sam" because both
        // reduce to the bare name and compare ignoring case.
        return !string.IsNullOrWhiteSpace(left) &&
               !string.IsNullOrWhiteSpace(right) &&
               string.Equals(
                   NormalizeAccountName(left),
                   NormalizeAccountName(right),
                   StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeAccountName(string value)
    {
        var trimmed = value.Trim();
        var separatorIndex = trimmed.LastIndexOf('\\');
        // A trailing backslash keeps the whole string, so "PC\\" stays "PC\\". "PC\\Sam" becomes
        // "Sam", and a name without a backslash is only trimmed.
        return separatorIndex >= 0 && separatorIndex < trimmed.Length - 1
            ? trimmed[(separatorIndex + 1)..]
            : trimmed;
    }

    private static MachineSnapshot WithSystemLogs(MachineSnapshot snapshot, SystemLogSnapshot systemLogs)
    {
        // Copies the listed properties and swaps in the new logs. Only the properties named here
        // carry over to the merged snapshot.
        return new MachineSnapshot
        {
            CapturedAtUtc = snapshot.CapturedAtUtc,
            Accounts = snapshot.Accounts,
            MonitorService = snapshot.MonitorService,
            MonitorHealth = snapshot.MonitorHealth,
            Persistence = snapshot.Persistence,
            FamilySafety = snapshot.FamilySafety,
            Accessibility = snapshot.Accessibility,
            SystemLogs = systemLogs,
            PrivilegeEscalation = snapshot.PrivilegeEscalation,
            RecoveryEnvironment = snapshot.RecoveryEnvironment,
            BitLockerProtection = snapshot.BitLockerProtection
        };
    }

    private DiagnosticReportArchiveDocument CreateArchiveDocument(
        DiagnosticReport report,
        DiagnosticOptions diagnosticOptions)
    {
        return new DiagnosticReportArchiveDocument
        {
            ArchiveId = Guid.NewGuid().ToString("N"),
            ArchivedAtUtc = DateTimeOffset.UtcNow,
            Context = CreateArchiveContext(),
            Options = diagnosticOptions,
            Report = report,
            RepairHistory = _repairHistory.ToList()
        };
    }

    private static DiagnosticReportArchiveContext CreateArchiveContext()
    {
        var applicationVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            ?? "0.0.0.0";

        return new DiagnosticReportArchiveContext
        {
            ApplicationName = "SolleTor Keeper Doctor",
            ApplicationVersion = applicationVersion,
            MachineName = Environment.MachineName,
            UserName = Environment.UserName,
            OperatingSystem = RuntimeInformation.OSDescription,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
            IsElevated = IsCurrentProcessElevated(),
            ProcessPath = Environment.ProcessPath ?? string.Empty
        };
    }

    [SuppressMessage(
        "Interoperability",
        "CA1416",
        Justification = "Windows elevation is checked only on Windows.")]
    private static bool IsCurrentProcessElevated()
    {
        // Returns false off Windows. On Windows it checks whether the current process token is in
        // the built-in Administrators role.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    private void OnStateChanged()
    {
        // Invoked synchronously on whichever thread made the change. Changes made inside Progress
        // callbacks arrive on the context those objects captured.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnRepairProgressChanged()
    {
        RepairProgressChanged?.Invoke(this, EventArgs.Empty);
    }
}
