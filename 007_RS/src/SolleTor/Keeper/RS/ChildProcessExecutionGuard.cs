/*
 * Enforces per-account process rules on the local machine through WMI. It catches processes both
 * as they start, from Win32_ProcessStartTrace events, and in a full sweep of running processes
 * that starts at once and repeats every ten seconds. Each process's owner is resolved by SID and
 * account name, and owners that are protected or not watched are skipped. The name and path of
 * every other process go to the evaluator, and a disallowed process goes to the enforcer, which
 * returns the termination outcome and where the transaction line went. A confirmed termination is
 * handed off over a named pipe, and an issued kill raises ProcessBlocked no more than once per
 * process ID per fifteen seconds. The policy delegates are read again on every check, so
 * configuration changes apply without a restart.
 */
using System.Collections.Concurrent;
using System.Management;
using System.Security.Principal;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.Windows;
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.NamedPipes;

namespace SolleTor.Keeper.RS;

public sealed class ChildProcessExecutionGuard : IDisposable
{
    /// <summary>
    /// A process whose start event was missed or could not be inspected is caught by a later sweep,
    /// normally within about one interval, unless the previous sweep is still running.
    /// </summary>
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Example: a kill reported at t=0s and seen again at t=10s and t=20s is suppressed at 10s and
    /// reported again at 20s, because suppressed repeats do not refresh the stamp.
    /// </summary>
    private static readonly TimeSpan BlockReportDeduplicationWindow = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Maps a process ID to the time of its last ProcessBlocked report. It is written from WMI
    /// event threads and timer threads at the same time.
    /// </summary>
    private readonly ConcurrentDictionary<int, DateTimeOffset> _recentBlocks = new();
    private readonly ILogger _logger;
    /// <summary>
    /// These delegates are called on each check instead of being cached, so every decision uses the
    /// current settings.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _getWatchedAccounts;
    private readonly Func<IReadOnlyList<string>> _getWatchedAccountSids;
    private readonly Func<IReadOnlyList<string>> _getProtectedAccounts;
    private readonly Func<bool> _isHighRiskExecutableBlockEnabled;
    private readonly Func<bool> _isBrowserLimitEnabled;
    private readonly Func<IReadOnlyList<string>> _getAllowedBrowserIds;
    private readonly Func<bool> _isUnknownPathExecutableBlockEnabled;
    private readonly Func<IReadOnlyList<string>> _getAllowedExecutablePaths;
    private readonly Func<IReadOnlyList<string>> _getBlockedExecutablePaths;
    private readonly ChildProcessGuardEvaluator _evaluator;
    private readonly ChildProcessGuardEnforcer _enforcer;
    private readonly ChildBlockNoticeHandoff _noticeHandoff;
    private ManagementEventWatcher? _startWatcher;
    private Timer? _sweepTimer;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked, so a timer tick that arrives during a sweep skips its
    /// run instead of starting a second sweep alongside it.
    /// </summary>
    private int _isSweeping;
    private bool _isStarted;

    public ChildProcessExecutionGuard(
        ILogger logger,
        Func<IReadOnlyList<string>> getWatchedAccounts,
        Func<IReadOnlyList<string>> getWatchedAccountSids,
        Func<IReadOnlyList<string>> getProtectedAccounts,
        Func<bool> isHighRiskExecutableBlockEnabled,
        Func<bool> isBrowserLimitEnabled,
        Func<IReadOnlyList<string>> getAllowedBrowserIds,
        Func<bool> isUnknownPathExecutableBlockEnabled,
        Func<IReadOnlyList<string>> getAllowedExecutablePaths,
        Func<IReadOnlyList<string>> getBlockedExecutablePaths)
    {
        _logger = logger;
        _getWatchedAccounts = getWatchedAccounts;
        _getWatchedAccountSids = getWatchedAccountSids;
        _getProtectedAccounts = getProtectedAccounts;
        _isHighRiskExecutableBlockEnabled = isHighRiskExecutableBlockEnabled;
        _isBrowserLimitEnabled = isBrowserLimitEnabled;
        _getAllowedBrowserIds = getAllowedBrowserIds;
        _isUnknownPathExecutableBlockEnabled = isUnknownPathExecutableBlockEnabled;
        _getAllowedExecutablePaths = getAllowedExecutablePaths;
        _getBlockedExecutablePaths = getBlockedExecutablePaths;
        // The evaluator gets the same policy delegates and only decides whether a process is
        // allowed and why.
        _evaluator = new ChildProcessGuardEvaluator(
            isHighRiskExecutableBlockEnabled,
            isBrowserLimitEnabled,
            getAllowedBrowserIds,
            isUnknownPathExecutableBlockEnabled,
            getAllowedExecutablePaths,
            getBlockedExecutablePaths);
        // One transaction log instance is shared by the enforcer and the notice handoff.
        var transactionLog = RsTransactionLog.CreateDefault();
        _enforcer = new ChildProcessGuardEnforcer(transactionLog);
        _noticeHandoff = new ChildBlockNoticeHandoff(
            new NamedPipeCompanionClient(".", "SolleTor.Keeper.MR.Pipe"),
            transactionLog,
            ChildBlockNoticeHandoff.DefaultReplyTimeout);
    }

    /// <summary>
    /// Raised synchronously on whichever WMI or thread-pool thread is inspecting the process, so
    /// handlers may run concurrently.
    /// </summary>
    public event EventHandler<ChildProcessBlockedEventArgs>? ProcessBlocked;

    /// <summary>
    /// Returns true if the guard is already started or starts now. Returns false after a
    /// ManagementException or UnauthorizedAccessException. Any other exception propagates.
    /// </summary>
    public bool Start()
    {
        if (_isStarted)
        {
            return true;
        }

        try
        {
            var scope = new ManagementScope(@"\\.\root\cimv2");
            // Connecting first means access errors surface here, inside the catch, rather than on
            // first use.
            scope.Connect();

            // Process start trace events usually need elevated rights, which is one reason this
            // can throw UnauthorizedAccessException.
            _startWatcher = new ManagementEventWatcher(scope, new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
            _startWatcher.EventArrived += OnProcessStarted;
            _startWatcher.Start();

            // A due time of zero makes the first sweep pick up processes that were already running
            // before Start. The task is discarded because the sweep handles its own WMI errors.
            _sweepTimer = new Timer(_ => _ = SweepRunningProcessesAsync(), null, TimeSpan.Zero, SweepInterval);

            // Set only after both the watcher and the timer exist, so the failure path leaves it
            // false.
            _isStarted = true;
            // Logs the policy as it stands at start. Later changes through the delegates are not
            // logged again.
            _logger.LogInformation(
                "Child process execution guard started. High-risk block: {HighRiskBlock}; browser limit: {BrowserLimit}; allowed browsers: {AllowedBrowsers}; unknown-path block: {UnknownPathBlock}; blocked paths: {BlockedPaths}; allowed paths: {AllowedPaths}.",
                _isHighRiskExecutableBlockEnabled(),
                _isBrowserLimitEnabled(),
                ChildBrowserLimitPolicy.FormatAllowedBrowserNames(_getAllowedBrowserIds()),
                _isUnknownPathExecutableBlockEnabled(),
                string.Join("; ", _getBlockedExecutablePaths()),
                string.Join("; ", _getAllowedExecutablePaths()));
            return true;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Unable to start child process execution guard. Child process enforcement is inactive.");
            // Stop releases whatever was created before the failure. Its early-return test checks
            // the fields as well as the flag, so it still runs here.
            Stop();
            return false;
        }
    }

    public void Stop()
    {
        // Returns early only when nothing was ever created, so repeated calls do nothing.
        if (!_isStarted && _startWatcher is null && _sweepTimer is null)
        {
            return;
        }

        _logger.LogInformation("Stopping child process execution guard...");

        if (_startWatcher is not null)
        {
            // Unsubscribing first keeps new events away from OnProcessStarted during teardown.
            // Handlers already running still finish.
            _startWatcher.EventArrived -= OnProcessStarted;
            try
            {
                // A ManagementException from stopping is ignored so that disposal and the timer
                // teardown still happen.
                _startWatcher.Stop();
            }
            catch (ManagementException)
            {
            }

            _startWatcher.Dispose();
            _startWatcher = null;
        }

        // Timer.Dispose does not wait for a callback in progress, so a sweep already running may
        // still finish after this.
        _sweepTimer?.Dispose();
        _sweepTimer = null;
        // Clearing the map means a process blocked just before Stop can be reported again after a
        // restart.
        _recentBlocks.Clear();
        _isStarted = false;
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Runs on the WMI delivery thread and must not throw, so inspection is started without being
    /// awaited.
    /// </summary>
    private void OnProcessStarted(object sender, EventArrivedEventArgs args)
    {
        try
        {
            // The trace event carries only the ID and image name, so the full process object is
            // loaded by ID in the next step.
            var processId = Convert.ToInt32(args.NewEvent["ProcessID"]);
            var processName = args.NewEvent["ProcessName"]?.ToString() ?? string.Empty;
            _ = InspectAndEnforceAsync(processId, processName, "wmi_process_start");
        }
        catch (Exception ex)
        {
            // Catches anything raised while reading the event, such as a missing property or a
            // failed conversion.
            _logger.LogDebug(ex, "Failed to handle process start event.");
        }
    }

    private async Task SweepRunningProcessesAsync()
    {
        // A return value of 1 means another sweep holds the flag, so this tick is dropped rather
        // than queued.
        if (Interlocked.Exchange(ref _isSweeping, 1) == 1)
        {
            return;
        }

        try
        {
            // This is the only place entries are pruned, so the map holds at most about one window
            // of reports plus one interval.
            PruneRecentBlocks();
            // Handle is the key property of Win32_Process, so each result carries a path that the
            // owner method calls in ResolveOwner can use.
            using var searcher = new ManagementObjectSearcher("SELECT Handle, ProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process");
            foreach (ManagementObject process in searcher.Get())
            {
                using (process)
                {
                    var processId = Convert.ToInt32(process["ProcessId"]);
                    var processName = process["Name"]?.ToString() ?? string.Empty;
                    // Processes are awaited one at a time, so a slow termination or handoff delays
                    // the rest of the sweep.
                    await InspectAndEnforceAsync(process, processId, processName, "periodic_process_sweep");
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException)
        {
            // A WMI failure, including one on a single process inside the loop, ends the whole
            // sweep. The remaining processes wait for the next tick.
            _logger.LogDebug(ex, "Child process execution guard sweep failed.");
        }
        finally
        {
            // Reset in finally so a failed sweep does not block every later tick.
            Interlocked.Exchange(ref _isSweeping, 0);
        }
    }

    private async Task InspectAndEnforceAsync(int processId, string processName, string detectionSource)
    {
        try
        {
            // Handle is the process ID as a string. If the process has already exited, Get throws
            // ManagementException, which is logged at debug level.
            using var process = new ManagementObject($"Win32_Process.Handle='{processId}'");
            process.Get();
            await InspectAndEnforceAsync(process, processId, processName, detectionSource);
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Could not inspect process {ProcessId}.", processId);
        }
    }

    /// <summary>
    /// The owner check comes first, so processes of unwatched or protected accounts are never
    /// evaluated or terminated.
    /// </summary>
    private async Task InspectAndEnforceAsync(ManagementObject process, int processId, string processName, string detectionSource)
    {
        var owner = ResolveOwner(process);
        if (!IsWatchedChild(owner))
        {
            return;
        }

        // The path is empty when WMI returns none, and the evaluator decides what that means.
        var executablePath = process["ExecutablePath"]?.ToString() ?? string.Empty;
        // Prefers the name that came with the trigger and falls back to the loaded object's Name
        // when that is blank.
        var resolvedProcessName = FirstNonEmpty(processName, process["Name"]?.ToString() ?? string.Empty);
        var evaluation = _evaluator.Evaluate(resolvedProcessName, executablePath);
        if (evaluation.IsAllowed)
        {
            return;
        }

        var target = new ChildProcessGuardTarget(processId, resolvedProcessName, executablePath, owner.AccountName, owner.AccountSid);

        var enforcement = await _enforcer.TerminateAndRecordAsync(target, evaluation, detectionSource);
        var termination = enforcement.Termination;
        LogTermination(processId, resolvedProcessName, evaluation.Reason, termination);

        // A null log path only adds a warning. The termination has already happened, and the
        // handoff and event below still proceed.
        if (enforcement.TransactionLogPath is null)
        {
            _logger.LogWarning(
                "Could not write the {Event} transaction line for {ProcessName} ({ProcessId}), outcome {Outcome}; no location under {Directory} accepted it.",
                "child_process_blocked",
                resolvedProcessName,
                processId,
                termination.OutcomeName,
                RsTransactionLog.DefaultDirectory);
        }

        // Only a confirmed termination is handed off. ExitTimeout and TerminateFailed produce no
        // notice.
        if (termination.Outcome == ChildProcessTerminationOutcome.Terminated)
        {
            await _noticeHandoff.HandOffAsync(target, evaluation);
        }

        // No kill was issued, so there is nothing to report to ProcessBlocked subscribers.
        if (!termination.KillIssued)
        {
            return;
        }

        ReportBlockedProcess(processId, resolvedProcessName, executablePath, owner, evaluation.Reason, detectionSource);
    }

    /// <summary>
    /// TerminateFailed is logged only at debug level, and outcomes not listed here are not logged.
    /// </summary>
    private void LogTermination(int processId, string processName, string reason, ChildProcessTermination termination)
    {
        switch (termination.Outcome)
        {
            case ChildProcessTerminationOutcome.Terminated:
                _logger.LogWarning("Terminated child process {ProcessName} ({ProcessId}). Reason: {Reason}", processName, processId, reason);
                break;
            case ChildProcessTerminationOutcome.ExitTimeout:
                _logger.LogWarning("Terminated child process {ProcessName} ({ProcessId}), but it did not exit before the timeout.", processName, processId);
                break;
            case ChildProcessTerminationOutcome.TerminateFailed:
                _logger.LogDebug(termination.Exception, "Could not terminate child process {ProcessName} ({ProcessId}).", processName, processId);
                break;
        }
    }

    private void ReportBlockedProcess(
        int processId,
        string processName,
        string executablePath,
        ProcessOwner owner,
        string reason,
        string detectionSource)
    {
        var now = DateTimeOffset.UtcNow;
        if (_recentBlocks.TryGetValue(processId, out var lastReported) &&
            now - lastReported < BlockReportDeduplicationWindow)
        {
            return;
        }

        // The stamp is updated only when a report is actually raised, which keeps the window
        // anchored at the first report.
        _recentBlocks[processId] = now;
        // Handlers run inline, so an exception from one propagates back into the inspection that
        // raised it.
        ProcessBlocked?.Invoke(this, new ChildProcessBlockedEventArgs(
            processId,
            processName,
            executablePath,
            owner.AccountName,
            owner.AccountSid,
            reason,
            detectionSource));
    }

    /// <summary>
    /// Example: at t=20s the cutoff is t=5s, so an entry stamped at 4s is removed and one stamped
    /// at 6s is kept. ConcurrentDictionary allows removal while it is being enumerated.
    /// </summary>
    private void PruneRecentBlocks()
    {
        var cutoff = DateTimeOffset.UtcNow - BlockReportDeduplicationWindow;
        foreach (var entry in _recentBlocks)
        {
            if (entry.Value < cutoff)
            {
                _recentBlocks.TryRemove(entry.Key, out _);
            }
        }
    }

    /// <summary>
    /// Rules in order: an owner with no SID and no name is never watched, a protected owner is
    /// never watched even if listed, a SID match wins, and otherwise names are compared without
    /// their domain. Example: owner "PC\child" matches the watched entry "child", and so would
    /// "OTHER\child".
    /// </summary>
    private bool IsWatchedChild(ProcessOwner owner)
    {
        if (string.IsNullOrWhiteSpace(owner.AccountSid) && string.IsNullOrWhiteSpace(owner.AccountName))
        {
            return false;
        }

        if (IsProtectedParent(owner))
        {
            return false;
        }

        // Blank entries are dropped and matching ignores case. The sets are rebuilt on every call
        // from the current delegate values.
        var watchedSids = _getWatchedAccountSids()
            .Where(sid => !string.IsNullOrWhiteSpace(sid))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(owner.AccountSid) && watchedSids.Contains(owner.AccountSid))
        {
            return true;
        }

        var watchedAccounts = _getWatchedAccounts()
            .Where(account => !string.IsNullOrWhiteSpace(account))
            .Select(NormalizeAccountName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return !string.IsNullOrWhiteSpace(owner.AccountName) &&
               watchedAccounts.Contains(NormalizeAccountName(owner.AccountName));
    }

    /// <summary>
    /// Name matching runs first. Then each protected entry is read either as a SID string or as an
    /// account name translated to a SID, and compared with the owner's SID.
    /// </summary>
    private bool IsProtectedParent(ProcessOwner owner)
    {
        var protectedAccounts = _getProtectedAccounts()
            .Where(account => !string.IsNullOrWhiteSpace(account))
            .ToArray();

        // An empty protected list skips all name and SID lookups.
        if (protectedAccounts.Length == 0)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(owner.AccountName))
        {
            var protectedNames = protectedAccounts
                .Select(NormalizeAccountName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (protectedNames.Contains(NormalizeAccountName(owner.AccountName)))
            {
                return true;
            }
        }

        // Without an owner SID the remaining checks cannot match, so the account lookups are
        // skipped.
        if (string.IsNullOrWhiteSpace(owner.AccountSid))
        {
            return false;
        }

        foreach (var protectedAccount in protectedAccounts)
        {
            // An entry that is not a SID triggers a Windows account lookup for every inspected
            // process, which costs time during sweeps.
            if ((TryNormalizeSid(protectedAccount, out var protectedSid) ||
                 TryResolveAccountSid(protectedAccount, out protectedSid)) &&
                string.Equals(owner.AccountSid, protectedSid, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The two WMI calls are independent. If one fails, its field stays empty and the other result
    /// is still used.
    /// </summary>
    private static ProcessOwner ResolveOwner(ManagementObject process)
    {
        var sid = string.Empty;
        var accountName = string.Empty;

        try
        {
            using var sidResult = process.InvokeMethod("GetOwnerSid", null, null);
            sid = sidResult?["Sid"]?.ToString() ?? string.Empty;
        }
        catch (ManagementException)
        {
        }

        try
        {
            using var ownerResult = process.InvokeMethod("GetOwner", null, null);
            var user = ownerResult?["User"]?.ToString() ?? string.Empty;
            var domain = ownerResult?["Domain"]?.ToString() ?? string.Empty;
            accountName = string.IsNullOrWhiteSpace(domain) ? user : $"{domain}\\{user}";
        }
        catch (ManagementException)
        {
        }

        return new ProcessOwner(accountName, sid);
    }

    /// <summary>
    /// Trims the value and returns SecurityIdentifier.Value for it. Returns false with an empty sid
    /// when the text is blank or not in SID form.
    /// </summary>
    private static bool TryNormalizeSid(string value, out string sid)
    {
        sid = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        try
        {
            sid = new SecurityIdentifier(value.Trim()).Value;
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool TryResolveAccountSid(string accountName, out string sid)
    {
        sid = string.Empty;
        if (string.IsNullOrWhiteSpace(accountName))
        {
            return false;
        }

        var normalizedAccountName = accountName.Trim();
        // A bare name is tried as "MACHINE\name" first and only then as given. For example,
        // "child" on machine PC tries "PC\child" and then "child", so a local account wins over a
        // domain one.
        var candidates = normalizedAccountName.Contains('\\', StringComparison.Ordinal)
            ? new[] { normalizedAccountName }
            : new[] { $"{Environment.MachineName}\\{normalizedAccountName}", normalizedAccountName };

        foreach (var candidate in candidates)
        {
            try
            {
                // A name that does not map, or any other SystemException during the lookup, moves
                // on to the next candidate.
                var account = new NTAccount(candidate);
                sid = ((SecurityIdentifier)account.Translate(typeof(SecurityIdentifier))).Value;
                return true;
            }
            catch (IdentityNotMappedException)
            {
            }
            catch (SystemException)
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps only the text after the last backslash, so "PC\child" becomes "child". Null becomes an
    /// empty string.
    /// </summary>
    private static string NormalizeAccountName(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        var separatorIndex = normalized.LastIndexOf('\\');
        return separatorIndex < 0 ? normalized : normalized[(separatorIndex + 1)..];
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, or an empty string when all of them
    /// are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Either field is an empty string when WMI could not supply it.
    /// </summary>
    private sealed record ProcessOwner(string AccountName, string AccountSid);
}

/// <summary>
/// AccountName is passed as WMI reported it, domain included, not in normalized form.
/// </summary>
public sealed record ChildProcessBlockedEventArgs(
    int ProcessId,
    string ProcessName,
    string ExecutablePath,
    string AccountName,
    string AccountSid,
    string Reason,
    string DetectionSource);
