namespace SolleTor.Keeper.Windows;

/// <summary>
/// Works out how a computer's pairing approval waiting period ended from the status a check returns.
/// </summary>
/// <remarks>
/// <para>
/// The wait stops on a final decision, on any status the computer does not recognise (answering then
/// would be guessing), or when it runs out of checks.
/// </para>
/// <para>
/// The waiting is kept pure: it never waits on its own. Its caller passes the pause and the check in as
/// delegates, so the decision about how it ended can be tested on its own.
/// </para>
/// </remarks>
public static class PairingApprovalWait
{
    /// <summary>
    /// The pause scheduled before each check.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How many checks are made before the computer is given up on.
    /// </summary>
    public const int PollLimit = 900;

    /// <summary>
    /// Works out how the wait ends for a status that is not "pending", or null when there is no answer yet.
    /// </summary>
    /// <remarks>
    /// Approved and paired both mean the computer is linked. Rejected means the person declined it. Any
    /// other status is one this code does not know, so it answers with "not found".
    /// </remarks>
    public static PairingWaitOutcome? Ends(string status)
    {
        // A null status matches none of the named cases and ends as NotFound.
        return status switch
        {
            "approved" or "paired" => PairingWaitOutcome.Approved,
            "rejected" => PairingWaitOutcome.Rejected,
            "pending" => null,
            _ => PairingWaitOutcome.NotFound,
        };
    }

    /// <summary>
    /// Waits until the computer is approved, declined, or the wait runs out of checks.
    /// </summary>
    public static async Task<PairingWaitOutcome> RunAsync(
        Func<Task<KeeperRemotePairStatusResult>> check,
        Func<TimeSpan, Task> delay,
        int pollLimit = PollLimit)
    {
        // A pollLimit of zero or less skips the loop and returns StillWaiting without a single
        // check. At the defaults this is 900 pauses of 2 seconds, about 30 minutes plus the time
        // the checks take.
        for (var attempt = 0; attempt < pollLimit; attempt++)
        {
            // The pause comes before the first check, so even an immediate approval is only seen
            // after one interval.
            await delay(PollInterval);
            var status = await check();
            // Matching is exact and case-sensitive, so "Approved" or " pending" count as unknown
            // and end the wait as NotFound.
            if (Ends(status.Status) is { } outcome)
            {
                return outcome;
            }
        }

        return PairingWaitOutcome.StillWaiting;
    }
}
