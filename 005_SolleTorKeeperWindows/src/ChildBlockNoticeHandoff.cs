using System.IO;
using SolleTor.Keeper.Core;
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Hands one enforced child-process stop to the companion over the existing <c>guard_event</c>
/// sink pipe (SolleTor.Monitor.Companion's <c>GuardEventSinkInstaller</c>), shaped exactly like the
/// artifact listener. <c>guard_block</c> maps
/// <c>CompanionPipeRequest.Action</c> to the notice's <c>rule</c>; <c>AppName</c>/<c>Message</c>
/// deliberately reuse the free-form <c>app_name</c>/<c>message</c> fields for the browser family
/// and the localized message — no contract change.
/// </summary>
public sealed class ChildBlockNoticeHandoff
{
    /// <summary>The guard_event command to use with the companion's existing pipe server.</summary>
    public const string Command = "guard_block";

    /// <summary>
    /// The hand-off is bounded ("fire-and-forget with a 2 s timeout, swallow"): an
    /// unreachable/unresponsive companion must never block the guard's stop/sweep path.
    /// </summary>
    public static readonly TimeSpan DefaultReplyTimeout = TimeSpan.FromSeconds(2);

    private readonly ICompanionClient _client;
    private readonly JsonlTransactionLog _transactionLog;
    private readonly TimeSpan _replyTimeout;

    /// <summary>
    /// <paramref name="client"/> is the narrow seam; production uses <see cref="NamedPipeCompanionClient"/>.
    /// </summary>
    public ChildBlockNoticeHandoff(ICompanionClient client, JsonlTransactionLog transactionLog, TimeSpan replyTimeout)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _transactionLog = transactionLog ?? throw new ArgumentNullException(nameof(transactionLog));
        _replyTimeout = replyTimeout;
    }

    /// <summary>
    /// Sends the block notice and returns the operator-facing outcome: "accepted",
    /// "unreachable", "rejected" (the companion refused) or
    /// "timeout". Every outcome except "accepted" stays advisory: the process is already stopped.
    /// </summary>
    public async Task<string> HandOffAsync(ChildProcessGuardTarget target, ChildProcessEvaluation evaluation)
    {
        string? error = null;
        // The token source starts counting at construction, so the timeout covers the whole send
        // including connecting.
        using var timeout = new CancellationTokenSource(_replyTimeout);
        string outcome;
        try
        {
            var response = await _client
                .SendAsync(BuildRequest(target, evaluation), timeout.Token);
            // A null response is reported as "unreachable" rather than as a failure.
            if (response is null)
            {
                outcome = "unreachable";
            }
            else if (!string.IsNullOrEmpty(response.Error))
            {
                outcome = "rejected";
                error = response.Error;
            }
            else
            {
                outcome = "accepted";
            }
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            outcome = "timeout";
        }

        // Every awaited outcome is logged once, with the error field set only for "rejected".
        _transactionLog.Write(
            "child_notice_handoff",
            "guard",
            new Dictionary<string, object?>
            {
                ["process_id"] = target.ProcessId,
                ["process_name"] = target.ProcessName,
                ["account_sid"] = target.AccountSid,
                ["rule"] = evaluation.Rule,
                ["outcome"] = outcome,
                ["error"] = error
            });
        return outcome;
    }

    /// <summary>The contract mapping: action=rule, app_name=browser family, message=localized text.</summary>
    public static CompanionPipeRequest BuildRequest(ChildProcessGuardTarget target, ChildProcessEvaluation evaluation) =>
        new()
        {
            Command = Command,
            Action = evaluation.Rule,
            UserSid = target.AccountSid,
            AppName = ChildBrowserLimitPolicy.DisplayNameFor(evaluation.BrowserId)
                ?? Path.GetFileNameWithoutExtension(target.ProcessName),
            ExecutablePath = target.ExecutablePath,
            Message = evaluation.ChildMessage
        };
}
