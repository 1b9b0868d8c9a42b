namespace SolleTor.Keeper.EM.Core;

/// <summary>
/// What the kid sees after asking for more time.
///
/// A request that vanishes the instant it is sent looks like SolleTor did
/// nothing, so the result has to come back as a parent decision. Two pieces
/// of that presentation live here because they have to be the same on every
/// surface:
///
/// <para>The <i>pending</i> banner and the <i>decision</i> alert name the
/// same amount of time. If "You asked for 15 minutes" and
/// "Yes, you got 15 minutes" drift apart, the kid cannot tell which answer
/// belongs to their question, and the confirmation teaches nothing.</para>
///
/// <para>And a pending banner can outlive the day it describes:
/// a request asked just before midnight must not still read
/// "waiting" after midnight, because the amount of time that mattered —
/// today's remaining quota — has turned over.</para>
/// </summary>
public static class TimeRequestActivity
{
    /// <summary>
    /// Persisted <c>mr_notification</c> kind written when the Parent Console
    /// reports a request it just sent — never a decision.
    /// </summary>
    /// <remarks>
    /// Separate from <see cref="ApprovedKind"/>, so a record that is only
    /// being reported can never be shown as an answer.
    /// </remarks>
    public const string AskedKind = "time_request_asked";

    /// <summary>Persisted <c>mr_notification</c> kind for an approved request.</summary>
    public const string ApprovedKind = "time_request_approved";

    /// <summary>Persisted <c>mr_notification</c> kind for a denied request.</summary>
    public const string DeniedKind = "time_request_denied";

    /// <summary>Banner title for a request that is still waiting.</summary>
    public static string AskedTitle(int minutes) => $"You asked for {minutes} more minutes";

    /// <summary>
    /// Whether <paramref name="kind"/> is the result a parent reported,
    /// as opposed to a request that only needs remembering
    /// (<see cref="AskedKind"/>).
    /// </summary>
    /// <remarks>
    /// The single definition of "a parent decided this", shared by the
    /// decision alert and every surface that has to stop distrusting a cached
    /// approval once one arrives (a denial may not schedule nothing and wait
    /// a day).
    /// </remarks>
    public static bool IsDecision(string kind) => kind is ApprovedKind or DeniedKind;

    /// <summary>Alert title for a decision. One wording, whichever surface shows it.</summary>
    public static string DecisionTitle(string kind) =>
        kind == ApprovedKind ? "Yes, more time!" : "Not this time";

    /// <summary>
    /// Alert text for a decision whose record carried none — an older Parent
    /// Console wrote a request that recorded only the kind and the request id.
    /// Everything else reads the <c>Message</c> the request record carried, so
    /// a request can pass its own reason through; the rest still read as a
    /// decision rather than a blank toast.
    /// </summary>
    public static string DefaultDecisionMessage(string kind) =>
        kind == ApprovedKind
            ? "Your parent added more time."
            : "Your parent said no to more time.";

    /// <summary>
    /// Whether a decision is the answer to the pending request this device is
    /// showing.
    /// </summary>
    /// <remarks>
    /// Decisions arrive in bursts — a sweep replays the whole pending queue —
    /// so "a decision arrived" is true far more often than "my request was
    /// decided". Letting each arrival clear the banner lets one approval in a
    /// burst hide the denial right behind it.
    /// </remarks>
    public static bool DecisionClearsStatus(string? statusRequestId, string decidedRequestId)
    {
        // A banner whose request id was lost cannot be matched to any
        // decision, so no decision clears it.
        //
        // Ordinal on purpose: request ids are ASCII identifiers.
        return !string.IsNullOrWhiteSpace(statusRequestId)
            && string.Equals(statusRequestId, decidedRequestId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a banner was asked for on an earlier day than now.
    /// </summary>
    /// <remarks>
    /// The quota day begins at its own reset time, not at local midnight, so this
    /// is deliberately a coarse, absolute bound: if the calendar day the ask
    /// was shown on has turned over, the request it described is finished. A
    /// banner lost to that is only a reminder — the decision itself is already
    /// recorded and still reaches the kid as a toast.
    /// </remarks>
    public static bool StatusExpired(DateTime shownAtLocal, DateTime nowLocal) =>
        nowLocal.Date != shownAtLocal.Date;
}
