/*
 * Kills a child process the guard has decided to block, then records the outcome as one guard
 * event in a JSONL transaction log. The terminator always runs before the log write, so the record
 * carries the actual termination outcome. BuildBlockedPayload is public and static, so the payload
 * can also be built without an enforcer instance.
 */
using SolleTor.Keeper.Core;

namespace SolleTor.Keeper.Windows;

public sealed record ChildProcessGuardTarget(
    int ProcessId,
    string ProcessName,
    string ExecutablePath,
    string AccountName,
    string AccountSid);

public sealed record ChildProcessGuardEnforcement(
    ChildProcessTermination Termination,
    string? TransactionLogPath);

/// <summary>
/// Terminates a blocked child process and appends one token-free guard transaction.
/// Log failures are propagated to the caller.
/// </summary>
public sealed class ChildProcessGuardEnforcer
{
    private readonly JsonlTransactionLog _transactionLog;
    private readonly ChildProcessTerminator _terminator;

    /// <summary>
    /// Uses a new ChildProcessTerminator when none is supplied.
    /// </summary>
    public ChildProcessGuardEnforcer(JsonlTransactionLog transactionLog)
        : this(transactionLog, new ChildProcessTerminator())
    {
    }

    public ChildProcessGuardEnforcer(
        JsonlTransactionLog transactionLog,
        ChildProcessTerminator terminator)
    {
        _transactionLog = transactionLog ?? throw new ArgumentNullException(nameof(transactionLog));
        _terminator = terminator ?? throw new ArgumentNullException(nameof(terminator));
    }

    public async Task<ChildProcessGuardEnforcement> TerminateAndRecordAsync(
        ChildProcessGuardTarget target,
        ChildProcessEvaluation evaluation,
        string detectionSource)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(evaluation);

        // Termination finishes before logging; if it throws, nothing is written.
        var termination = await _terminator.TerminateAsync(target.ProcessId);
        // Exceptions from Write are not caught here and reach the caller even though the process
        // may already be terminated.
        var logPath = _transactionLog.Write(
            RsTransactionLog.EventChildProcessBlocked,
            RsTransactionLog.KindGuard,
            BuildBlockedPayload(target, evaluation, detectionSource, termination));
        return new ChildProcessGuardEnforcement(termination, logPath);
    }

    public static IReadOnlyDictionary<string, object?> BuildBlockedPayload(
        ChildProcessGuardTarget target,
        ChildProcessEvaluation evaluation,
        string detectionSource,
        ChildProcessTermination termination)
    {
        // browser_id is filled only for the BrowserLimit rule and is null otherwise. Null account
        // and path fields are written as empty strings.
        var payload = new Dictionary<string, object?>
        {
            ["process_id"] = target.ProcessId,
            ["process_name"] = NormalizeProcessName(target.ProcessName, target.ExecutablePath),
            ["executable_path"] = target.ExecutablePath ?? string.Empty,
            ["account_name"] = target.AccountName ?? string.Empty,
            ["account_sid"] = target.AccountSid ?? string.Empty,
            ["rule"] = evaluation.Rule,
            ["browser_id"] = evaluation.Rule == ChildProcessGuardRules.BrowserLimit ? evaluation.BrowserId : null,
            ["reason"] = evaluation.Reason,
            ["detection_source"] = detectionSource,
            ["outcome"] = termination.OutcomeName
        };

        // The error key is present only when termination failed, with an empty string if no error
        // text was given.
        if (termination.Outcome == ChildProcessTerminationOutcome.TerminateFailed)
        {
            payload["error"] = termination.Error ?? string.Empty;
        }

        return payload;
    }

    private static string NormalizeProcessName(string? processName, string? executablePath)
    {
        // Directories are stripped and the name lowercased, so "C:\X\Chrome.EXE" becomes
        // "chrome.exe". When the process name is blank, the executable path's file name is used
        // instead.
        var name = Path.GetFileName(processName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = Path.GetFileName(executablePath ?? string.Empty);
        }

        return (name ?? string.Empty).Trim().ToLowerInvariant();
    }
}
